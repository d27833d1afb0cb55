/*
 * Pages through the workers assigned to one machine policy. It loads the policy and selects
 * workers whose MachinePolicyId matches its Id. It orders them by name, fetches one page with the
 * total count, then maps them in a batch and wraps them in a paginated collection routed to the
 * policy's workers endpoint.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Features.Workers.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies
{
    internal class GetMachinePolicyWorkersRequestHandler : IHandleRequest<GetMachinePolicyWorkersRequest, GetMachinePolicyWorkersResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore;
        private readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;
        private readonly ICreateWorkerResourceFromWorker resourceCreator;

        public GetMachinePolicyWorkersRequestHandler(IReadOnlyDocumentStore<Model.Policies.MachinePolicy, string> machinePolicyDocumentStore, IReadOnlyDocumentStore<Worker, string> workerDocumentStore, ICreateWorkerResourceFromWorker resourceCreator)
        {
            this.machinePolicyDocumentStore = machinePolicyDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetMachinePolicyWorkersResponse> Handle(GetMachinePolicyWorkersRequest request, CancellationToken cancellationToken)
        {
            // Skip defaults to 0 and take to 10. For example, Skip 10 with no Take returns the
            // 11th to 20th workers by name.
            var skip = request.Skip.GetValueOrDefault();
            var take = request.Take.GetValueOrDefault(10);

            // The worker filter below reads this loaded policy's Id, so the query depends on this
            // lookup.
            var machinePolicy = await machinePolicyDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            var (machines, totalCount) = await workerDocumentStore.Query()
                                                                  .Where(x => x.MachinePolicyId == machinePolicy.Id)
                                                                  .OrderBy(x => x.Name)
                                                                  .ToListWithCountAsync(skip, take, cancellationToken);

            // CreateMany builds resources for the whole page in one awaited call. The anonymous
            // object with the policy Id is the route value used for the collection.
            return new GetMachinePolicyWorkersResponse((await resourceCreator.CreateMany(machines, cancellationToken))
                                                       .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).MachinePolicies.Workers, skip, take, totalCount, new {machinePolicy.Id}));
        }
    }
}
