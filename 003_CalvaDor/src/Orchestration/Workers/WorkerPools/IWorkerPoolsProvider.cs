/*
 * Contract that asynchronously loads every worker pool and returns them as a List.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.WorkerPools;

namespace CalvaDor.Orchestration.Workers.WorkerPools
{
    public interface IWorkerPoolsProvider
    {
        Task<List<WorkerPool>> GetAllWorkerPools(CancellationToken cancellationToken);
    }
}
