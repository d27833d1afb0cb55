/*
 * Fetches the available dynamic worker types asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.DynamicWorkerPool
{
    public interface IDynamicWorkerTypeService
    {
        Task<DynamicWorkerType[]> GetWorkerTypes(CancellationToken cancellationToken);
    }
}
