/*
 * Response contract holding the machine policies of a space as a plain array.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetAllMachinePoliciesResponse
    {
        protected GetAllMachinePoliciesResponse() { /*json serialization*/ }

        /// <summary>
        /// Carries a plain array, not the paged ResourceCollection used by the filtered request.
        /// </summary>
        public GetAllMachinePoliciesResponse(MachinePolicyResource[] machinePolicyResources)
        {
            MachinePolicyResources = machinePolicyResources;
        }

        [Required]
        public MachinePolicyResource[] MachinePolicyResources { get; set; }
    }
}
