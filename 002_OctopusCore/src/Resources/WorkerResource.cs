/*
 * A machine resource for a worker, adding the space interface and the ids of the worker pools it
 * belongs to.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Data.Model;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources
{
    public class WorkerResource : MachineResource, IHaveSpaceResource
    {
        public WorkerResource ()
        {
            // Starting with an empty collection means WorkerPoolIds is not null before anything
            // assigns it.
            WorkerPoolIds = new ReferenceCollection<WorkerPoolId>();
        }

        [Writeable]
        public ReferenceCollection<WorkerPoolId> WorkerPoolIds { get; set; }
    }
}
