/*
 * A gRPC client principal subtype; the ArgoCD gateway services accept only callers of this type.
 */
using Octopus.Core.Resources;
using CalvaDor.Grpc.Authentication;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway
{
    public partial class ArgoCDGatewayGrpcClientPrincipal : GrpcClientPrincipal
    {
        public override Permission[] Permissions { get; }
    }
}
