/*
 * Response contract returning one page of machines linked to a machine policy.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyMachinesResponse
    {
        protected GetMachinePolicyMachinesResponse() { /*json serialization*/ }

        /// <summary>
        /// Wraps a ResourceCollection of machine resources for the paged request.
        /// </summary>
        public GetMachinePolicyMachinesResponse(ResourceCollection<MachineResource> machineResources)
        {
            MachineResources = machineResources;
        }

        [Required]
        public ResourceCollection<MachineResource> MachineResources { get; set; }
    }
}
