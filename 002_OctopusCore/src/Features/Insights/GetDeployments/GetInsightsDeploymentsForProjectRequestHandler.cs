/*
 * Builds the deployment history for one project, narrowed to a channel, an environment and
 * optional tenant settings, covering about the last thirteen months. Handle reads the project only
 * to get its display name and works out a UTC start instant. It then asks InsightsDataPondHydrator
 * to load the matching deployment streams the user may see. Each stream becomes a response stream
 * carrying ids, display names and mapped deployments.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.GetDeployments.Mapping;
using Octopus.Core.Features.Insights.GetDeployments.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Insights.GetDeployments
{
    class GetInsightsDeploymentsForProjectRequestHandler : IHandleRequest<GetInsightsDeploymentsForProjectRequest, GetInsightsDeploymentsForProjectResponse>
    {
        /// <summary>
        /// Supplies the current instant from which the thirteen-month window is measured.
        /// </summary>
        readonly IClock clock;
        readonly InsightsDataPondHydrator deploymentWithMetricLoader;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;

        public GetInsightsDeploymentsForProjectRequestHandler(IClock clock,
            InsightsDataPondHydrator deploymentWithMetricLoader,
            IReadOnlyDocumentStore<Project, string> projectStore)
        {
            this.clock = clock;
            this.deploymentWithMetricLoader = deploymentWithMetricLoader;
            this.projectStore = projectStore;
        }

        public async Task<GetInsightsDeploymentsForProjectResponse> Handle(GetInsightsDeploymentsForProjectRequest request,
            CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // Project queries always use UTC day boundaries, while the report handler uses the
            // report's own time zone.
            var timeZone = DateTimeZone.Utc;
            var now = clock.GetCurrentInstant().InUtc();
            // Steps back to the first of the current UTC month and then 13 more months. A call on
            // the 20th of a month starts on the 1st of that same month thirteen months earlier, so
            // 13 whole months plus the current partial month are covered.
            var oneYearAgo = now.Date.StartOfMonth().PlusMonths(-13);

            var startDate = oneYearAgo.AtStartOfDayInZone(timeZone).ToInstant();

            var pond = await deploymentWithMetricLoader.LoadForProject(startDate,
                request.ProjectId,
                request.ChannelId,
                request.EnvironmentId,
                request.TenantFilter,
                request.TenantId,
                cancellationToken);

            // Builds one response stream per visible stream, pairing each id with a name from the
            // documents the user can see. The tenant name goes through GetNameIfNotNull because a
            // stream's TenantId can be null.
            InsightsDeploymentsForXResponseDeploymentStream[] streams = pond.AllStreamsTheUserCanSee.Select(stream =>
            {
                var deployments = stream.Deployments.Select(d => d.ToInsightsDeploymentsForXResponseDeployment()).ToList();

                return new InsightsDeploymentsForXResponseDeploymentStream(stream.ProjectId,
                    pond.DocumentsTheUserCanSee.GetName(stream.ProjectId),
                    stream.ChannelId,
                    pond.DocumentsTheUserCanSee.GetName(stream.ChannelId),
                    stream.EnvironmentId,
                    pond.DocumentsTheUserCanSee.GetName(stream.EnvironmentId),
                    stream.TenantId,
                    pond.DocumentsTheUserCanSee.GetNameIfNotNull(stream.TenantId),
                    deployments);
            }).ToArray();

            return new GetInsightsDeploymentsForProjectResponse(project.Name, streams);
        }
    }
}
