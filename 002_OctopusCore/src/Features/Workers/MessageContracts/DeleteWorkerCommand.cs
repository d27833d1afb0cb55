/*
 * Asks for one worker, identified by its WorkerId within a given space, to be deleted. The answer
 * is an empty DeleteWorkerResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class DeleteWorkerCommand : ICommand<DeleteWorkerCommand, DeleteWorkerResponse>, ISpaceScoped
    {
        protected DeleteWorkerCommand()
        {
        }

        public DeleteWorkerCommand(SpaceId spaceId, WorkerId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Typed as WorkerId, unlike the connection-status request, which takes a MachineId.
        /// </summary>
        [Required]
        public WorkerId Id { get; set; }
    }
}
