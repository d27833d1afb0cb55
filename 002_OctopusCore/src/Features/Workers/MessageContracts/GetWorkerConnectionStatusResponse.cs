/*
 * Returns the MachineConnectionStatus found for a worker; GetWorkerConnectionStatusRequest
 * declares this class as its answer type.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetWorkerConnectionStatusResponse
    {
        protected GetWorkerConnectionStatusResponse() {}

        public GetWorkerConnectionStatusResponse(MachineConnectionStatus connectionStatus)
        {
            ConnectionStatus = connectionStatus;
        }

        [Required]
        public MachineConnectionStatus ConnectionStatus { get; set; }
    }
}
