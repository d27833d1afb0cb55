using Octopus.Core.Resources;
using CalvaDor.Grpc.Authentication;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway
{
    public partial class ArgoCDGatewayGrpcClientPrincipal
    {
        /// <summary>
        /// Made by the gRPC client authentication handler for gateway clients. The gateway services
        /// admit a caller by this principal's type alone, so no Octopus permission is granted.
        /// </summary>
        public ArgoCDGatewayGrpcClientPrincipal(GrpcClientId clientId, string authenticationType) : base(clientId, authenticationType)
        {
            Permissions = [];
        }
    }
}
