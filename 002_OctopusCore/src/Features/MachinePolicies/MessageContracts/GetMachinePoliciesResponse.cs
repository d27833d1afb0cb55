/*
 * Response contract returning the filtered machine policies as a ResourceCollection.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePoliciesResponse
    {
        protected GetMachinePoliciesResponse() { /*json serialization*/ }

        /// <summary>
        /// Holds a ResourceCollection, matching the paged request, rather than a plain array.
        /// </summary>
        public GetMachinePoliciesResponse(ResourceCollection<MachinePolicyResource> machinePolicyResources)
        {
            MachinePolicyResources = machinePolicyResources;
        }

        [Required]
        public ResourceCollection<MachinePolicyResource> MachinePolicyResources { get; set; }
    }
}
