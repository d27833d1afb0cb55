/*
 * Builds the release progression view for one project. It picks the project's default channel,
 * collects recent and dashboard-listed releases, and works out which viewable environments each
 * channel's lifecycle covers. It then evaluates every release against its channel's lifecycle and
 * the tenants that channel applies to. GetReleaseProgression drives the whole flow and calls
 * GetReleases, GetChannel, GetLifecycle and GetProgression as helpers. All loads and queries go
 * through the one injected transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Nevermore;
using Octopus.Core.Features.Channels;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Mapping;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class ProgressionViewActionController
    {
        readonly IOctopusRelationalStore store;
        readonly IResourceMapper resourceMapper;
        readonly IDashboard dashboard;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly DashboardItemConverter dashboardItemConverter;
        /// <summary>
        /// Shared by every load and query in this class, so all reads see the same transactional
        /// view.
        /// </summary>
        readonly IOctopusRelationalTransaction transaction;
        readonly ILifecycleProgressionEvaluator progressionEvaluator;
        readonly ILifecycleService lifecycleService;

        public ProgressionViewActionController(IOctopusRelationalStore store, IOctopusRelationalTransaction transaction, ILifecycleProgressionEvaluator progressionEvaluator, ILifecycleService lifecycleService,
            IResourceMapper resourceMapper, IDashboard dashboard, IDeploymentSummaryService deploymentSummaryService, DashboardItemConverter dashboardItemConverter)
        {
            this.store = store;
            this.resourceMapper = resourceMapper;
            this.dashboard = dashboard;
            this.deploymentSummaryService = deploymentSummaryService;
            this.dashboardItemConverter = dashboardItemConverter;
            this.transaction = transaction;
            this.progressionEvaluator = progressionEvaluator;
            this.lifecycleService = lifecycleService;
        }

        public ProgressionResource GetReleaseProgression(string projectId, ISinglePartitionPrincipal octopusPrincipal)
        {
            var project = transaction.LoadRequired<Project>(projectId);

            // Channels, tenants and environments come from a read-only full-table cache and are
            // narrowed to this project and principal below.
            var (channels, tenants, environments) = store.FullTableCache.ForReadingOnly.Get<Channel, Tenant, DeploymentEnvironment>(transaction);

            var projectChannels = channels.FilterByProject(project).ToList();
            // A channel flagged IsDefault wins, otherwise the project's first channel is used; a
            // project with no channels throws.
            var defaultChannel = projectChannels.FirstOrDefault(c => c.IsDefault) ?? projectChannels.FirstOrDefault();
            if (defaultChannel == null)
            {
                throw new Exception("No channels are available.");
            }
            var releases = GetReleases(project, projectChannels, defaultChannel);
            var deploymentsForRelease = dashboard.GetAllDeploymentsForReleases(transaction, project, releases);
            // Converted once so they can later be grouped per release and environment without
            // re-reading the dashboard.
            var deployments = deploymentsForRelease.UnrestrictedItems.Select(dashboardItemConverter.Convert).ToArray();
            var projectTenants = tenants.FilterByConnectedToProject(project).FilterForCanView(octopusPrincipal).ToList();

            // Only environments the principal may view are matched against lifecycles, so hidden
            // environments never reach the Environments list or any channel's set.
            var environmentsTest = environments.FilterForCanView(octopusPrincipal).ToList();
            var lifecycles = lifecycleService.GetAllLifecycles(transaction, project).ToList();

            // Every project channel starts with an empty set, so a channel whose lifecycle matches
            // nothing still appears in the result with no environments.
            var channelEnvironments = projectChannels.ToDictionary(c => c.Id, e => new HashSet<DeploymentEnvironment>());
            var environment = new HashSet<DeploymentEnvironment>();
            foreach (var lifecycle in lifecycles)
            {
                var matchedEnvironments = lifecycle.FilterEnvironments(environmentsTest);
                environment.AddRange(matchedEnvironments);
                // && binds tighter than ||: a channel without its own LifecycleId inherits the
                // project's, otherwise only its own counts. With project lifecycle L1, a channel
                // with a null LifecycleId collects L1's environments, while a channel set to L2
                // collects only L2's.
                var releaseChannels = projectChannels.Where(c => c.LifecycleId == null && project.LifecycleId == lifecycle.Id || c.LifecycleId != null && c.LifecycleId == lifecycle.Id).ToList();
                if (releaseChannels.Any())
                {
                    foreach (var releaseChannel in releaseChannels)
                    {
                        channelEnvironments[releaseChannel.Id].AddRange(matchedEnvironments);
                    }
                }
            }
            // Environments is the union over all lifecycles sorted by SortOrder. Each release is
            // paired with its channel, the tenants that channel's tag rules apply to, and its
            // evaluated progression. Its deployments are grouped by environment, newest first.
            return new ProgressionResource
            {
                Environments = environment.OrderBy(e => e.SortOrder).Select(e => new ReferenceDataItem(e.Id, e.Name)).ToList(),
                ChannelEnvironments = channelEnvironments.ToDictionary(k => k.Key, v => v.Value.Select(ce => new ReferenceDataItem(ce.Id, ce.Name))),
                Releases = releases
                    .Select(release => new
                    {
                        release,
                        channel = GetChannel(release.ChannelId, projectChannels, defaultChannel)
                    })
                    .Select(a => new {a, tenants = projectTenants.Where(tenant => a.channel.AppliesToTenant(new TenantTagTester(tenant))).ToList()})
                    .Select(a => new
                    {
                        a,
                        progress = GetProgression(a.a.release, deploymentsForRelease, environment.ToList(), GetLifecycle(project, a.a.channel, lifecycles), a.tenants)
                    })
                    .Select(a => new ReleaseProgressionResource
                    {
                        Release = resourceMapper.ConvertTo<ReleaseResource>(a.a.release, ResourceMapperMode.Resource),
                        Channel = resourceMapper.ConvertTo<ChannelResource>(a.a.channel, ResourceMapperMode.Resource),
                        HasUnresolvedDefect = a.a.release.HasUnresolvedDefect(),
                        NextDeployments = a.progress.NextDeployments,
                        Deployments = deployments.Where(d => d.ReleaseId == a.a.release.Id)
                            .GroupBy(g => g.EnvironmentId).ToDictionary(d => d.Key, d => d.OrderByDescending(c => c.Created))
                    }).ToList()
            };
        }

        /// <summary>
        /// Summaries for this release are drawn from the already-fetched dashboard items, then the
        /// evaluator decides next deployments from the defect flag, environments, lifecycle and
        /// tenants.
        /// </summary>
        private LifecycleProgression GetProgression(Release release, IUnrestrictedDashboardItems dashboardItems, List<DeploymentEnvironment> environmentIds, Lifecycle lifecycle, List<Tenant> projectTenants)
        {
            var summaries = deploymentSummaryService.MapMatchingReleasesToUnrestrictedDeploymentSummaries(dashboardItems, release.Id);
            return progressionEvaluator.Evaluate(release.HasUnresolvedDefect(), summaries, environmentIds, lifecycle, projectTenants, release.ProjectId);
        }

        List<Release> GetReleases(Project project, List<Channel> channels, Channel defaultChannel)
        {
            // Distinct, non-null release IDs from the project's dashboard items; these releases
            // are always part of the result.
            var allReleaseIds = dashboard.Get(true, project).UnrestrictedItems.Select(db => db.ReleaseId).Where(x => x != null).Distinct().ToList();
            var releases = transaction.Load<Release>(allReleaseIds);
            // With exactly one channel and at least one dashboard release, only releases assembled
            // at or after the newest dashboard release are queried. For example, if the newest is
            // assembled at T, older releases are skipped. Otherwise MinValue leaves the lower
            // bound open.
            var mostRecentlyDeployedAssembled = channels.Count == 1 && releases.Length > 0 ? releases.Max(m => m.Assembled) : DateTimeOffset.MinValue;
            // At most three newest releases, by Assembled, from the default channel.
            var releasesFromDefaultChannel = transaction.Query<Release>()
                .Where("[ProjectId] = @projectId AND [ChannelId] = @channelId AND [Assembled] >= @mostRecent")
                .Parameter("projectId", project.Id)
                .Parameter("channelId", defaultChannel.Id)
                .Parameter("mostRecent", mostRecentlyDeployedAssembled)
                .OrderByDescending("Assembled").ToList(0, 3);

            // With two or more channels, each other channel adds up to three of its own newest
            // releases, concatenated onto the default channel's list.
            var releasesFromNonDefaultChannels = channels.Count <= 1
                ? releasesFromDefaultChannel
                : channels.Where(c => c.Id != defaultChannel.Id).Aggregate(releasesFromDefaultChannel,
                    (current, channel) => current.Concat(transaction.Query<Release>()
                        .Where("[ProjectId] = @projectId AND [ChannelId] = @channelId AND [Assembled] >= @mostRecent")
                        .Parameter("projectId", project.Id)
                        .Parameter("channelId", channel.Id)
                        .Parameter("mostRecent", mostRecentlyDeployedAssembled)
                        .OrderByDescending("Assembled").ToList(0, 3)).ToList());

            // DistinctBy keeps the first copy of a release found both by query and on the
            // dashboard, then the list is ordered newest first.
            return releasesFromNonDefaultChannels
                .Concat(releases)
                .DistinctBy(r => r.Id)
                .OrderByDescending(o => o.Assembled)
                .ToList();
        }

        static Channel GetChannel(string channelId, IList<Channel> channels, Channel defaultChannel)
        {
            // A null ChannelId falls back to the default channel; Single throws if the ID matches
            // no project channel or more than one.
            return channelId != null ? channels.Single(b => b.Id == channelId) : defaultChannel;
        }

        static Lifecycle GetLifecycle(Project project, Channel channel, IEnumerable<Lifecycle> lifecycles)
        {
            // The channel's own lifecycle overrides the project's; Single throws unless exactly
            // one loaded lifecycle has that ID.
            return lifecycles.Single(l => l.Id == (channel.LifecycleId ?? project.LifecycleId));
        }
    }
}
