/*
 * Response contract returning one page of workers linked to a machine policy.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.MachinePolicies.MessageContracts
{
    [MessageContract]
    public class GetMachinePolicyWorkersResponse
    {
        protected GetMachinePolicyWorkersResponse() { /*json serialization*/ }

        /// <summary>
        /// Wraps a ResourceCollection of worker resources for the paged request.
        /// </summary>
        public GetMachinePolicyWorkersResponse(ResourceCollection<WorkerResource> workerResources)
        {
            WorkerResources = workerResources;
        }

        [Required]
        public ResourceCollection<WorkerResource> WorkerResources { get; set; }
    }
}
