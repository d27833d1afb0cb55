/*
 * Message contract asking to delete the lifecycle with the given ID within a space, answered by
 * DeleteLifecycleResponse. Both IDs are required, and the public constructor takes the space
 * first.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;


namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class DeleteLifecycleCommand : ICommand<DeleteLifecycleCommand, DeleteLifecycleResponse>, ISpaceScoped
    {
        protected DeleteLifecycleCommand()
        {
        }

        public DeleteLifecycleCommand(SpaceId spaceId, LifecycleId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public LifecycleId Id { get; set; }
    }
}
