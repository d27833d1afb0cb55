/*
 * Asks for the connection status of one worker in a space, answered with a MachineConnectionStatus
 * in the paired response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetWorkerConnectionStatusRequest :
        IRequest<GetWorkerConnectionStatusRequest, GetWorkerConnectionStatusResponse>,
        ISpaceScoped
    {
        protected GetWorkerConnectionStatusRequest()
        {
        }

        public GetWorkerConnectionStatusRequest(SpaceId spaceId, MachineId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Typed as a MachineId rather than a WorkerId, so a caller holding a worker id must
        /// convert it first.
        /// </summary>
        [Required]
        public MachineId Id { get; set; }
    }
}
