/*
 * Defines the command that updates a gateway in a space and the response that returns it. Each
 * class has a protected parameterless constructor for the serializer and a public one for callers.
 * The attributes mark which properties a message must carry; the web UI address is the only
 * optional one. The command's type arguments name UpdateArgoCDGatewayResponse as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    /// <summary>
    /// Renames a gateway, changes the address of its web UI and replaces its environments with the
    /// given set.
    /// </summary>
    [MessageContract]
    public class UpdateArgoCDGatewayCommand : ICommand<UpdateArgoCDGatewayCommand, UpdateArgoCDGatewayResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected UpdateArgoCDGatewayCommand()
        {
        }

        public UpdateArgoCDGatewayCommand(SpaceId spaceId, ArgoCDGatewayId id, string name, string? webUIUri, DeploymentEnvironmentId[] environmentIds)
        {
            SpaceId = spaceId;
            Id = id;
            Name = name;
            WebUIUri = webUIUri;
            // The array is stored as the caller passed it, so changes the caller makes to it
            // afterwards show through.
            EnvironmentIds = environmentIds;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;
        [Required]
        public ArgoCDGatewayId Id { get; set; } = null!;
        [Required]
        public string Name { get; set; } = null!;
        [Optional]
        public string? WebUIUri { get; set; }
        /// <summary>
        /// Defaults to an empty array, so an instance made by the protected constructor never holds
        /// null here.
        /// </summary>
        [Required]
        public DeploymentEnvironmentId[] EnvironmentIds { get; set; } = [];
    }

    [MessageContract]
    public class UpdateArgoCDGatewayResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected UpdateArgoCDGatewayResponse()
        {
        }

        public UpdateArgoCDGatewayResponse(ArgoCDGatewayResource resource)
        {
            Resource = resource;
        }

        [Required]
        public ArgoCDGatewayResource Resource { get; set; } = null!;
    }
}
