/*
 * Builds the progression view for one runbook: every deployment environment in sort order, plus
 * the latest runs of that runbook grouped by environment. Handle unwraps the runbook id and passes
 * it to GetRunbookSnapshotProgression. That method loads environments through a cached store
 * query, reads run rows through UnrestrictedRunbooksDashboardItemHelper, and converts each row
 * with the injected mapper.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Progression.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Progression
{
    internal class GetRunbookProgressionRequestHandler : IHandleRequest<GetRunbookProgressionRequest, GetRunbookProgressionResponse>
    {
        readonly IOctopusQueryExecutor queryExecutor;

        readonly IRunbooksDashboardItemResourceMapper runbooksDashboardItemConverter;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

        public GetRunbookProgressionRequestHandler(
            IOctopusQueryExecutor queryExecutor,
            IRunbooksDashboardItemResourceMapper runbooksDashboardItemConverter,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        {
            this.queryExecutor = queryExecutor;
            this.runbooksDashboardItemConverter = runbooksDashboardItemConverter;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        public async Task<GetRunbookProgressionResponse> Handle(GetRunbookProgressionRequest request, CancellationToken cancellationToken)
        {
            return new GetRunbookProgressionResponse(await GetRunbookSnapshotProgression(request.RunbookId.Value, cancellationToken));
        }

        /// <summary>
        /// Environments are listed whether or not they have runs. The RunbookRuns dictionary only
        /// has keys for environments that appear in the returned rows, so a missing key means no
        /// runs for that environment.
        /// </summary>
        async Task<RunbooksProgressionResource> GetRunbookSnapshotProgression(string runbookId, CancellationToken cancellationToken)
        {
            var allEnvironments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            var items = UnrestrictedRunbooksDashboardItemHelper.GetRunbooksDashboardItems(runbookId, queryExecutor);

            var environmentsHash = allEnvironments.ToHashSet();

            return new RunbooksProgressionResource
            {
                Environments = environmentsHash
                    .OrderBy(e => e.SortOrder)
                    .Select(e => new CalvaDor.MessageContracts.Features.ReferenceDataItem(e.Id, e.Name))
                    .ToList(),

                RunbookRuns = items.UnrestrictedItems.Select(x => runbooksDashboardItemConverter.Convert(x))
                    .GroupBy(g => g.EnvironmentId.Value)
                    .ToDictionary(d => d.Key, d => d.OrderByDescending(a => a.Created).ToList())
            };
        }
    }
}
