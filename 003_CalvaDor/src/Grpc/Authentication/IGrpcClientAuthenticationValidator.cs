/*
 * Checks a presented token for a gRPC client id and returns the matching client, or null when it
 * is not accepted.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Grpc;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.Authentication;

public interface IGrpcClientAuthenticationValidator
{
    Task<GrpcClient?> TryGetTrustedClient(
        GrpcClientId clientId,
        string authenticationToken,
        CancellationToken cancellationToken);
}
