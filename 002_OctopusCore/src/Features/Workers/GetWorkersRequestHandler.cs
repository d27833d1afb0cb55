/*
 * Serves worker listing in two layers. GetWorkersRequestHandler copies every filter and paging
 * field into a GetWorkersRequestV2 and sends it through the mediator. It then wraps the returned
 * page in a paginated collection tied to the space's workers route. GetWorkersRequestV2Handler
 * does the querying: it reads one name-ordered page together with the total count, tallies a
 * status summary over all matches, and maps the page to resources.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Workers
{
    class GetWorkersRequestHandler : IHandleRequest<GetWorkersRequest, GetWorkersResponse>
    {
        readonly IMediator mediator;

        public GetWorkersRequestHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<GetWorkersResponse> Handle(GetWorkersRequest request, CancellationToken cancellationToken)
        {
            var apiRequest = new GetWorkersRequestV2(request.SpaceId)
            {
                Name = request.Name,
                PartialName = request.PartialName,
                Ids = request.Ids,
                WorkerPoolIds = request.WorkerPoolIds,
                ShellNames = request.ShellNames,
                OperatingSystemNames = request.OperatingSystemNames,
                HealthStatuses = request.HealthStatuses,
                CommStyles = request.CommStyles,
                IsDisabled = request.IsDisabled,
                Skip = request.Skip,
                Take = request.Take
            };
            var response = await mediator.Request<GetWorkersRequestV2, GetWorkersResponseV2>(apiRequest, cancellationToken);

            // The defaults 0 and 30 here mirror the skip and take defaults in
            // GetWorkersRequestV2Handler. With Skip and Take both null, V2 reads workers 0–29 and
            // this collection is described with skip 0 and take 30, so change the defaults in both
            // places together.
            var (skip, take) = request.GetPaginationValues(0, 30);
            var url = Octopus.Core.Routes.Route.Api.ForSpace(request.SpaceId).Workers.Index;
            // The items arrive from V2 already paged. TotalResults is the count of all matching
            // workers, not of this page.
            var workers = response.Workers.Items.ToPaginatedCollection(
                url,
                skip,
                take,
                response.Workers.TotalResults,
                request);

            return new GetWorkersResponse(workers);
        }
    }

    class GetWorkersRequestV2Handler : IHandleRequest<GetWorkersRequestV2, GetWorkersResponseV2>
    {
        private readonly Persistence.IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerStore;
        private readonly Mapping.ICreateWorkerResourceFromWorker resourceCreator;

        public GetWorkersRequestV2Handler(Persistence.IReadOnlyDocumentStore<Model.Machines.Workers.Worker, string> workerStore,
            Mapping.ICreateWorkerResourceFromWorker resourceCreator)
        {
            this.workerStore = workerStore;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetWorkersResponseV2> Handle(GetWorkersRequestV2 request, CancellationToken cancellationToken)
        {
            var skip = request.Skip ?? 0;
            var take = request.Take ?? 30;

            // Workers are ordered by name before skip and take apply. Item1 holds the page and
            // Item2 the count of all matches.
            var queryResult = await BuildQuery(request).OrderBy(w => w.Name).ToListWithCountAsync(skip, take, cancellationToken);
            var workers = queryResult.Item1;
            var totalResults = queryResult.Item2;

            // BuildQuery is called again so the summary covers every matching worker, not just the
            // page. Each worker counts as "Disabled" if disabled, and otherwise under the "G" enum
            // name of its health summary; a null Health passes a null status. Example: two
            // disabled workers and one enabled worker give {"Disabled": 2, its summary name: 1}.
            var statuses = (await BuildQuery(request).Select(machine => new
            {
                Health = machine.Health,
                IsDisabled = machine.IsDisabled,
                IsInProcess = machine.IsInProcess
            }).ToListAsync(cancellationToken)).Select(m => m.IsDisabled ? "Disabled" : Enum.Format(typeof(Octopus.Core.Resources.MachineModelHealthStatus), MachineMapping.GetMachineHealthStatusSummary(m.IsDisabled, m.IsInProcess, m.Health?.Status), "G")).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());

            var resources = await resourceCreator.CreateMany(workers, cancellationToken);
            var paginatedResults = resources.ToPaginatedCollection(take, totalResults);
            return new GetWorkersResponseV2(paginatedResults, statuses);
        }

        /// <summary>
        /// The first four filters compose on the store query. The rest are applied after
        /// AsEnumerable as in-memory LINQ over what that query yields, and AsQueryable re-wraps the
        /// result so callers can chain OrderBy and Select.
        /// </summary>
        private IQueryable<Model.Machines.Workers.Worker> BuildQuery(GetWorkersRequestV2 request) => 
            workerStore.Query()
                .FilterByDisabled(request.IsDisabled)
                .FilterByIds(request.Ids)
                .FilterByName(request.Name)
                .FilterByPartialName(request.PartialName)
                .AsEnumerable()
                .FilterByWorkerPoolIds(request.WorkerPoolIds)
                .FilterByShellNames(request.ShellNames)
                .FilterByOperatingSystemNames(request.OperatingSystemNames)
                .FilterByCommStyle(request.CommStyles)
                .FilterByHealthStatus(request.HealthStatuses)
                .AsQueryable();
    }
}
