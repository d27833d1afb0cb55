/*
 * Command to delete one ArgoCD gateway, addressed by space id and gateway id. ICommand pairs it
 * with the empty DeleteArgoCDGatewayResponse. Both ids are settable, so an instance built with the
 * parameterless constructor can be filled in afterwards.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class DeleteArgoCDGatewayCommand : ICommand<DeleteArgoCDGatewayCommand, DeleteArgoCDGatewayResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected DeleteArgoCDGatewayCommand()
        {
        }

        public DeleteArgoCDGatewayCommand(SpaceId spaceId, ArgoCDGatewayId id)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public ArgoCDGatewayId Id { get; set; }
    }
    /// <summary>
    /// Carries no data and exists only as the response type named by the command.
    /// </summary>
    [MessageContract]
    public class DeleteArgoCDGatewayResponse
    {
    }
}
