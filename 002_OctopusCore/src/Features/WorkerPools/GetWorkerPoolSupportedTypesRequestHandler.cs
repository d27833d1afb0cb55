/*
 * Reports which worker pool types the server supports. Static pools are always listed, and dynamic
 * pools are added only when the dynamic worker configuration store reports itself enabled; the
 * list is turned into an array inside a supported-types resource and wrapped in a response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools
{
    public class GetWorkerPoolSupportedTypesRequestHandler : IHandleRequest<GetWorkerPoolSupportedTypesRequest, GetWorkerPoolSupportedTypesResponse>
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore;

        public GetWorkerPoolSupportedTypesRequestHandler(IOctopusQueryExecutor queryExecutor, IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore)
        {
            this.queryExecutor = queryExecutor;
            this.dynamicWorkerConfigurationStore = dynamicWorkerConfigurationStore;
        }

        public async Task<GetWorkerPoolSupportedTypesResponse> Handle(GetWorkerPoolSupportedTypesRequest request, CancellationToken cancellationToken)
        {
            // The work below is synchronous; awaiting an already completed task returns at once
            // and lets the method stay async to fit the handler interface.
            await Task.CompletedTask;
            // Static is added first and never removed, so the result is either [StaticWorkerPool]
            // or [StaticWorkerPool, DynamicWorkerPool].
            var supportedWorkerPoolTypes = new List<WorkerPoolType>
            {
                WorkerPoolType.StaticWorkerPool
            };

            // The flag is read on each call rather than kept in the handler, so each response
            // reflects what the store reports at that moment.
            if (dynamicWorkerConfigurationStore.IsEnabled)
            {
                supportedWorkerPoolTypes.Add(WorkerPoolType.DynamicWorkerPool);
            }

            var resource = new WorkerPoolSupportedTypesResource
            {
                SupportedPoolTypes = supportedWorkerPoolTypes.ToArray()
            };
            var response = new GetWorkerPoolSupportedTypesResponse(resource);
            return response;
        }
    }
}
