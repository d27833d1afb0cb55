/*
 * Holds the string name that identifies the gRPC client-token authentication scheme to ASP.NET
 * Core authentication.
 */
using Microsoft.AspNetCore.Authentication;
using Octopus.Core.Model.Grpc;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.Authentication;

public static class GrpcAuthenticationSchemes
{
    public const string ClientAuthenticationTokenScheme = "GrpcClientAuthenticationToken";
}
