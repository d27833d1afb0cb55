/*
 * Response message carrying the worker pool resource produced by a modify operation, with Resource
 * marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class ModifyWorkerPoolResponse
    {
        /// <summary>
        /// Kept protected so callers use the public constructor.
        /// </summary>
        protected ModifyWorkerPoolResponse() {}

        public ModifyWorkerPoolResponse(WorkerPoolResource resource)
        {
            Resource = resource;
        }

        [Required] public WorkerPoolResource Resource { get; set; } = default!;
    }
}
