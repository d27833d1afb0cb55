/*
 * Fetches the worker types offered by the leasing service and maps them to DynamicWorkerType
 * values. When dynamic worker pools are disabled, it returns an empty array without creating a
 * client. Any failure while fetching is logged as a warning and also produces an empty array, so
 * callers get a list rather than an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Serilog;

namespace Octopus.Core.DynamicWorkerPool
{
    public class DynamicWorkerTypeService : IDynamicWorkerTypeService
    {
        readonly IDynamicWorkerClientFactory dynamicWorkerClientFactory;
        readonly IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore;
        readonly ILogger logger;

        public DynamicWorkerTypeService(IDynamicWorkerClientFactory dynamicWorkerClientFactory, IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore, ILogger logger)
        {
            this.dynamicWorkerClientFactory = dynamicWorkerClientFactory;
            this.dynamicWorkerConfigurationStore = dynamicWorkerConfigurationStore;
            this.logger = logger;
        }

        public async Task<DynamicWorkerType[]> GetWorkerTypes(CancellationToken cancellationToken)
        {
            // Checked before the client is created, so a disabled configuration never reaches the
            // service.
            if (!dynamicWorkerConfigurationStore.IsEnabled) return [];
            // The using declaration disposes the client when the method returns, on both the
            // success path and the failure path.
            using var client = dynamicWorkerClientFactory.CreateDynamicWorkersClient();

            DynamicWorkers.Client.Resources.WorkerTypeResource[] types;
            
            try
            {
                // WaitAsync stops the wait when the token is cancelled, but it does not stop the
                // request itself. The resulting OperationCanceledException is caught below, so
                // cancellation also returns an empty array.
                types = (await client.WorkerTypes.GetAll().WaitAsync(cancellationToken)).ToArray();
            }
            catch (Exception e)
            {
                logger.Warning(e, "Failed to fetch available worker types from Dynamic Worker leasing service");
                types = [];
            }
                
            return types.Select(Map).ToArray();
        }

        /// <summary>
        /// Description falls back to Type. For example, a resource with Type "ubuntu" and a null
        /// Description maps to Description "ubuntu".
        /// </summary>
        static DynamicWorkerType Map(DynamicWorkers.Client.Resources.WorkerTypeResource x) => new()
            {
                Id = x.Id,
                Type = x.Type,
                Description = x.Description ?? x.Type,
                DeprecationDateUtc = x.DeprecationDateUtc,
                EndOfLifeDateUtc = x.EndOfLifeDateUtc,
                StartDateUtc = x.StartDateUtc
            };
    }
}
