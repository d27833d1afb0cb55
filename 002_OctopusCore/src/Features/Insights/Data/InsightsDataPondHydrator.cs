/*
 * Loads the deployments and releases that an insights chart needs, and bundles them into an
 * InsightsDataPond together with the start instant, the current clock instant and a
 * DocumentsTheUserCanSee set. LoadForProject works on one channel, one environment and one tenant
 * filter, then checks that the user can see every deployment it returns. LoadForReport turns a
 * report's project groups, projects and environment groups into channel and environment id lists,
 * then loads one deployment set per tenant predicate. Both build their deployment queries through
 * GetDeploymentQueryWithoutTimeConstraint. Releases come either from after the last successful
 * deployment before the range or from a 90-day look-back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Features.Tags;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Insights.Reports.MessageContracts;

namespace Octopus.Core.Features.Insights.Data
{
    internal class InsightsDataPondHydrator
    {
        readonly IClock clock;
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Insights.InsightsDeployment, DeploymentId> deploymentStore;
        readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Insights.InsightsRelease, ReleaseId> releaseStore;
        readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Tenants.Tenant, string> tenantStore;
        /// <summary>
        /// Builds the visibility set from the loaded deployments. LoadForProject uses it both to
        /// drop tenanted deployments and to reject the request.
        /// </summary>
        readonly DocumentsTheUserCanSeeFactory documentsTheUserCanSeeFactory;

        public InsightsDataPondHydrator(IClock clock,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
            IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<global::Octopus.Core.Model.Insights.InsightsDeployment, DeploymentId> deploymentStore,
            IReadOnlyDocumentStore<global::Octopus.Core.Model.Insights.InsightsRelease, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<global::Octopus.Core.Model.Tenants.Tenant, string> tenantStore,
            IReadOnlyDocumentStore<Model.Features.FeaturesConfiguration, string> featuresConfigurationDocumentStore,
            DocumentsTheUserCanSeeFactory documentsTheUserCanSeeFactory)
        {
            this.clock = clock;
            this.projectStore = projectStore;
            this.channelDocumentStore = channelDocumentStore;
            this.deploymentStore = deploymentStore;
            this.releaseStore = releaseStore;
            this.tenantStore = tenantStore;
            this.documentsTheUserCanSeeFactory = documentsTheUserCanSeeFactory;
        }

        public async Task<InsightsDataPond> LoadForProject(
            Instant start,
            ProjectId projectId,
            ChannelId channelId,
            DeploymentEnvironmentId environmentId,
            InsightsTenantFilter tenantFilter,
            TenantId tenantId,
            CancellationToken cancellationToken)
        {
            // A null predicate means no tenant restriction, so tenanted and untenanted deployments
            // both pass GetDeploymentQueryWithoutTimeConstraint.
            Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>? tenantFilterExpression = null;

            switch (tenantFilter)
            {
                case InsightsTenantFilter.UntenantedAndAllTenants:
                    tenantFilterExpression = null;
                    break;
                case InsightsTenantFilter.Untenanted:
                    tenantFilterExpression = d => d.TenantId == null;
                    break;
                case InsightsTenantFilter.SingleTenant:
                    tenantFilterExpression = d => d.TenantId == tenantId;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(tenantFilter), tenantFilter, null);
            }

            // The result is ordered by CompletedTime ascending. GetReleaseForPreviousDeployment
            // depends on that order to treat the first item as the earliest.
            var deployments = await LoadDeployments(start, new[] { channelId }, new[] { environmentId }, tenantFilterExpression, cancellationToken);
            // Returning early here is required, because GetReleaseForPreviousDeployment calls
            // First() on the list, which would throw on an empty one. An empty pond also skips the
            // release queries and the permission check.
            if (deployments.Count == 0)
            {
                return new InsightsDataPond(
                    start,
                    clock.GetCurrentInstant(),
                    Array.Empty<InsightsDeploymentWithMetrics>(),
                    Array.Empty<global::Octopus.Core.Model.Insights.InsightsRelease>(),
                    DocumentsTheUserCanSee.Empty()
                );
            }

            // This finds the release of the last successful deployment before the range, for the
            // same channel, environment and tenant predicate. It is null when there is no such
            // deployment or its release no longer loads.
            var releaseForPreviousDeployment = await GetReleaseForPreviousDeployment(new[] { channelId }, new[] { environmentId }, tenantFilterExpression, deployments, cancellationToken);
            var releasesQuery = releaseStore.AsSystemRunner().Query()
                .Where(r => r.ProjectId == projectId)
                .Where(r => r.ChannelId == channelId);

            if (releaseForPreviousDeployment != null)
            {
                // With a previous release, only releases assembled after it and at or above its
                // version are kept. For example, if the previous release is 2.3.1, then 2.3.0 and
                // 1.9.9 are dropped, while 2.3.1 is kept only if assembled later and 2.4.0 is
                // kept.
                releasesQuery = AddVersionFilter(releasesQuery, releaseForPreviousDeployment);
            }
            else
            {
                // Without a previous deployment, the window falls back to releases assembled
                // strictly after start minus 90 days.
                releasesQuery = releasesQuery.Where(r => r.Assembled > start.Minus(NodaTime.Duration.FromDays(90)));
            }

            var releases = await releasesQuery.ToListAsync(cancellationToken);

            // The set is built from the full deployment list, before the tenant-based trimming
            // below. It therefore covers tenants whose deployments may be dropped next.
            var documentsTheUserCanSee = await documentsTheUserCanSeeFactory.Create(deployments, cancellationToken);

            // Only in the all-tenants mode are deployments for tenants the user cannot see
            // silently removed. In the Untenanted and SingleTenant modes, those same deployments
            // fall through to the check below and cause an exception.
            if (tenantFilter == InsightsTenantFilter.UntenantedAndAllTenants)
            {
                deployments = deployments.Where(d => d.TenantId == null || documentsTheUserCanSee.CanSee(d.TenantId)).ToList();
            }

            // After trimming, any remaining deployment the user cannot see fails the whole request
            // rather than being hidden.
            if (deployments.Any(d => !documentsTheUserCanSee.CanSee(d)))
            {
                throw new Security.Permissions.UserDoesNotHaveAccessException("You do not have permission to perform to access the requested project, environment or tenant.");
            }

            return new InsightsDataPond(
                start,
                clock.GetCurrentInstant(),
                deployments,
                releases,
                documentsTheUserCanSee
            );
        }

        /// <summary>
        /// Unlike LoadForProject, this path applies no visibility filtering or permission check. It
        /// also uses LoadReleases rather than the version-based release window.
        /// </summary>
        public async Task<InsightsDataPond> LoadForReport(Instant start, InsightsReport report, CancellationToken cancellationToken)
        {
            var projectGroupIds = report.ProjectGroupIds.Select(g => g.Value).ToArray();
            var projectsInGroups = await projectStore.AsSystemRunner().Query()
                .Where(p => projectGroupIds.Contains(p.ProjectGroupId))
                .ToListAsync(cancellationToken);
            // Explicit report project ids are appended after the group members without
            // de-duplication. A project named both ways appears twice, which does not change the
            // Contains filter on channels.
            var projectIds = projectsInGroups.Select(p => p.Id.ToProjectId()).Concat(report.ProjectIds).ToArray();

            var channels = await channelDocumentStore.AsSystemRunner().Query()
                .Where(c => projectIds.Contains(c.ProjectId))
                .ToListAsync(cancellationToken);
            var channelIds = channels.Select(c => c.Id.ToChannelId()).ToArray();
            // Environments are flattened across all environment groups, so a deployment matches if
            // its environment is in any group.
            var environmentIds = report.EnvironmentGroups.SelectMany(e => e.Environments).ToArray();

            // This local function captures start, channelIds and environmentIds so that it fits
            // the (filter, token) shape the async Select expects. It calls this.LoadDeployments
            // explicitly because its own name shadows the method.
            async ValueTask<List<global::Octopus.Core.Model.Insights.InsightsDeployment>> LoadDeployments(Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>? tenantFilter, CancellationToken ct)
                => await this.LoadDeployments(start, channelIds, environmentIds, tenantFilter, ct);

            // Each predicate from GetTenantFilters produces its own query and list. There is one
            // list for the untenanted case, the tenanted case or both, depending on the report's
            // tenant mode.
            var deploymentsPerTenantFilter = await GetTenantFilters(report, cancellationToken)
                .Select(LoadDeployments)
                .ToArrayAsync(cancellationToken);
            // The lists are concatenated, so the combined array is ordered by CompletedTime only
            // within each tenant predicate's block.
            var deployments = deploymentsPerTenantFilter.SelectMany(d => d).ToArray();

            var releases = await LoadReleases(deployments, cancellationToken);

            var documentsTheUserCanSee = await documentsTheUserCanSeeFactory.Create(deployments, cancellationToken);

            return new InsightsDataPond(
                start,
                clock.GetCurrentInstant(),
                deployments,
                releases,
                documentsTheUserCanSee
            );
        }

        /// <summary>
        /// Any mode other than Tenanted yields the untenanted predicate, and any mode other than
        /// Untenanted yields the tenanted one. A mode that is neither therefore yields both, and
        /// their deployments are loaded separately.
        /// </summary>
        async IAsyncEnumerable<Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>> GetTenantFilters(InsightsReport report, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            if (report.TenantMode != InsightsReportTenantMode.Tenanted)
            {
                Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>> untenanted = deployment => deployment.TenantId == null;
                yield return untenanted;
            }

            if (report.TenantMode != InsightsReportTenantMode.Untenanted)
            {
                // The tenant store is queried only when the report has tag ids. Otherwise the tag
                // contribution is an empty list.
                var tenantIdsFromTags = report.TenantTagIds.Any()
                    ? await tenantStore.AsSystemRunner().Query().FilterTenantsByTags(report.TenantTagIds).Select(x => x.Id).ToListAsync(cancellationToken)
                    : new List<string>();
                // Tenants matched by tags and tenants listed directly are merged without
                // de-duplication. If both are empty, the tenanted predicate matches no deployment.
                var allIds = tenantIdsFromTags.Select(t => t.ToTenantId()).Concat(report.TenantIds).ToList();
                Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>> tenanted = d => allIds.Contains(d.TenantId);
                yield return tenanted;
            }
        }

        async Task<List<global::Octopus.Core.Model.Insights.InsightsDeployment>> LoadDeployments(Instant start, IReadOnlyList<ChannelId> channels, IReadOnlyList<DeploymentEnvironmentId> environments, Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>? tenantFilter, CancellationToken cancellationToken)
        {
            // The lower bound is inclusive, so a deployment completing exactly at start is
            // included. There is no upper bound, so everything up to now is loaded.
            var deployments = await GetDeploymentQueryWithoutTimeConstraint(channels, environments, tenantFilter)
                .Where(d => d.CompletedTime >= start)
                .OrderBy(d => d.CompletedTime)
                .ToListAsync(cancellationToken);

            return deployments;
        }

        async Task<IReadOnlyList<global::Octopus.Core.Model.Insights.InsightsRelease>> LoadReleases(IReadOnlyList<global::Octopus.Core.Model.Insights.InsightsDeployment> deployments, CancellationToken cancellationToken)
        {
            // Returning here avoids calling Min on an empty sequence, which would throw.
            if (deployments.Count == 0)
                return Array.Empty<global::Octopus.Core.Model.Insights.InsightsRelease>();

            // Project and channel ids are matched independently. A release passes if its project
            // is any deployment's project and its channel is any deployment's channel.
            var projects = deployments.Select(d => d.ProjectId).Distinct();
            var channels = deployments.Select(d => d.ChannelId).Distinct();
            // Worked case: if the earliest deployment completed at instant T, releases assembled
            // on or after T minus 90 days are loaded. This keeps releases that were built before
            // the range but deployed during it.
            var start = deployments.Min(d => d.CompletedTime).Minus(NodaTime.Duration.FromDays(90));

            return await releaseStore.AsSystemRunner().Query()
                .Where(r => projects.Contains(r.ProjectId))
                .Where(r => channels.Contains(r.ChannelId))
                .Where(r => r.Assembled >= start)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Assembly time and version must both be newer. Version is compared lexicographically on
        /// Major, then Minor, then Patch, with an equal Patch accepted.
        /// </summary>
        static IQueryable<global::Octopus.Core.Model.Insights.InsightsRelease> AddVersionFilter(IQueryable<global::Octopus.Core.Model.Insights.InsightsRelease> releasesQuery, global::Octopus.Core.Model.Insights.InsightsRelease previousRelease)
        {
            // We want to add a filter to exclude releases that are less than the version of the deployment. This allows us to have cleaner charts as we can ignore tagged versions for new channels and
            // instead just focus on the real releases that have been deployed. We also don't want to by purely on ReleaseId because we might have multiple channel for the same project, and we don't
            // want to exclude releases on other channels that have been deployed in the past.
            return releasesQuery
                .Where(r => r.Assembled > previousRelease.Assembled)
                .Where(r => r.Major > previousRelease.Major || (r.Major == previousRelease.Major && (r.Minor > previousRelease.Minor || (r.Minor == previousRelease.Minor && r.Patch >= previousRelease.Patch))));
        }

        async Task<global::Octopus.Core.Model.Insights.InsightsRelease?> GetReleaseForPreviousDeployment(IReadOnlyList<ChannelId> channels, IReadOnlyList<DeploymentEnvironmentId> environments, Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>? tenantFilter, IReadOnlyCollection<global::Octopus.Core.Model.Insights.InsightsDeployment> deployments, CancellationToken cancellationToken)
        {
            // Get the deployment just before the start date so we can compare if the release is newer than the previous deployment.
            // If the release is older than the previous deployment then either:
            // 1. The release is NOT on this channel but on another channel, and has been deployed at a later data
            // 2. The release has been deployed to this channel, tested at a later date but has been redeployed to a different environment (most likely) or tenant (less likely)
            var earliestDeployment = deployments.First();
            var previousDeployment = await GetDeploymentQueryWithoutTimeConstraint(channels, environments, tenantFilter)
                .Where(d => d.CompletedTime < earliestDeployment.CompletedTime)
                .Where(d => d.TaskState == Model.ServerTasks.ServerTaskState.Success)
                .Where(d => d.HadGuidedFailure != true)
                .OrderByDescending(d => d.CompletedTime)
                .FirstOrDefaultAsync(cancellationToken);

            if (previousDeployment == null) return null;
            return await releaseStore.AsSystemRunner().GetOrNullAsync(previousDeployment.ReleaseId, cancellationToken);
        }

        /// <summary>
        /// Channel and environment filters always apply. The tenant predicate is added only when
        /// non-null, and callers add their own time filters on top.
        /// </summary>
        IQueryable<global::Octopus.Core.Model.Insights.InsightsDeployment> GetDeploymentQueryWithoutTimeConstraint(IReadOnlyList<ChannelId> channels, IReadOnlyList<DeploymentEnvironmentId> environments, Expression<Func<global::Octopus.Core.Model.Insights.InsightsDeployment, bool>>? tenantFilter)
        {
            var query = deploymentStore.AsSystemRunner().Query()
                .Where(d => channels.Contains(d.ChannelId))
                .Where(d => environments.Contains(d.EnvironmentId));

            if (tenantFilter != null)
            {
                query = query.Where(tenantFilter);
            }

            return query;
        }
    }
}
