/*
 * Reply to GetEnvironmentMachinesRequest holding the matching machines in a ResourceCollection of
 * MachineResource, set through the public constructor; the protected constructor leaves Machines
 * null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetEnvironmentMachinesResponse
    {
        protected GetEnvironmentMachinesResponse() { }

        public GetEnvironmentMachinesResponse(ResourceCollection<MachineResource> machines)
        {
            this.Machines = machines;
        }
        
        [Required(AllowEmptyStrings = false)]
        public ResourceCollection<MachineResource> Machines { get; set; }
    }
}
