/*
 * Declares async mapping of workers to worker resources, one at a time or in a batch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Workers.Mapping
{
    public interface ICreateWorkerResourceFromWorker
    {
        Task<WorkerResource> Create(Worker source, CancellationToken cancellationToken);
        /// <summary>
        /// Batch overload takes a read-only list and returns an array, so many workers map in one
        /// call.
        /// </summary>
        Task<WorkerResource[]> CreateMany(IReadOnlyList<Worker> sources, CancellationToken cancellationToken);
    }
}
