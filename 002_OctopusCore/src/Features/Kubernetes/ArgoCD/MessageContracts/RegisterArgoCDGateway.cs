using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    /// <summary>
    /// Registers a gateway for a space against a gRPC client, with the environments and tenants it
    /// serves and the address of its web UI.
    /// </summary>
    [MessageContract]
    public class RegisterArgoCDGatewayCommand : ICommand<RegisterArgoCDGatewayCommand, RegisterArgoCDGatewayResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected RegisterArgoCDGatewayCommand()
        {
        }

        public RegisterArgoCDGatewayCommand(SpaceId spaceId, GrpcClientId clientId, string name, DeploymentEnvironmentIdOrSlug[] environments, TenantIdOrSlug[] tenants, string? webUIUri)
        {
            SpaceId = spaceId;
            ClientId = clientId;
            Name = name;
            Environments = environments;
            Tenants = tenants;
            WebUIUri = webUIUri;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        [Required]
        public GrpcClientId ClientId { get; set; } = null!;
        [Required]
        public string Name { get; set; } = null!;
        [Required]
        public DeploymentEnvironmentIdOrSlug[] Environments { get; set; } = [];
        [Optional]
        public TenantIdOrSlug[] Tenants { get; set; } = [];
        [Optional]
        public string? WebUIUri { get; set; }
    }

    /// <summary>
    /// The registered gateway, the client's new authentication token (returned only here) and the
    /// thumbprint of the server certificate the gateway checks when it connects with the token.
    /// </summary>
    [MessageContract]
    public class RegisterArgoCDGatewayResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected RegisterArgoCDGatewayResponse()
        {
        }

        public RegisterArgoCDGatewayResponse(ArgoCDGatewayResource resource, string authenticationToken, string serverCertificateThumbprint)
        {
            Resource = resource;
            AuthenticationToken = authenticationToken;
            ServerCertificateThumbprint = serverCertificateThumbprint;
        }

        [Required]
        public ArgoCDGatewayResource Resource { get; set; } = null!;
        [Required]
        public string AuthenticationToken { get; set; } = null!;
        [Required]
        public string ServerCertificateThumbprint { get; set; } = null!;
    }
}
