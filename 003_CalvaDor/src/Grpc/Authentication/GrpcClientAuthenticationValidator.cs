/*
 * Decides whether a client id and token identify a trusted gRPC client. The client record is
 * fetched from a client cache and returned only if the token verifies against its stored hash;
 * otherwise the result is null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Grpc.Authentication;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.Authentication
{
    public class GrpcClientAuthenticationValidator : IGrpcClientAuthenticationValidator
    {
        readonly IGrpcClientCache cache;

        public GrpcClientAuthenticationValidator(IGrpcClientCache cache)
        {
            this.cache = cache;
        }

        public async Task<GrpcClient?> TryGetTrustedClient(GrpcClientId clientId, string authenticationToken, CancellationToken cancellationToken)
        {
            var trustedClient = await cache.TryGetGrpcClient(clientId, cancellationToken);

            // An unknown id and a wrong token both yield null, so callers cannot tell them apart.
            if (trustedClient == null)
            {
                // Installation not found
                return null;
            }

            // Any PasswordVerificationResult other than its default value counts as valid.
            var isClientValid = PasswordHasher.Verify(authenticationToken, trustedClient.AuthenticationTokenHashed) != default(PasswordVerificationResult);

            return isClientValid ? trustedClient : null;   
        }
    }
}
