/*
 * Builds the release progression view for one project: which recent releases exist per channel,
 * which environments each channel and lifecycle covers, what each release has been deployed to and
 * where it can go next. GetReleaseProgression loads everything first: the project, its tenants,
 * environments, lifecycle-type channels, releases and visible deployments. It then maps
 * environments onto lifecycles and channels. For each release it resolves the channel, the tenants
 * that channel applies to and the lifecycle, and asks the progression evaluator for next
 * deployments. Nested tracing activities record counts for each phase.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.TinyTypes;
using Octopus.Variables;

namespace Octopus.Core.Features.Progression;

using OpenTelemetry = Octopus.Diagnostics.OpenTelemetry; // inside the namespace, so the alias does not clash with the global OpenTelemetry namespace

/// <summary>
/// All collaborators come in through the primary constructor, and the class keeps no state between
/// calls, so one instance can serve repeated requests.
/// </summary>
public class ProgressionViewActionController(
    ILifecycleProgressionEvaluator progressionEvaluator,
    ILifecycleService lifecycleService,
    ICreateChannelResourceFromChannel channelResourceCreator,
    IDashboard dashboard,
    IDeploymentsForReleaseLoader deploymentsForReleaseLoader,
    IDeploymentSummaryService deploymentSummaryService,
    DashboardItemConverter dashboardItemConverter,
    TagTesterFactory tagTesterFactory,
    IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
    IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
    IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
    IOctopusQueryExecutor queryExecutor)
{
    /// <summary>
    /// The release progression view is assembled in three phases: loading, mapping and per-release
    /// evaluation. howManyRecentReleasesToInclude caps how many releases each channel contributes,
    /// beyond those already on the dashboard.
    /// </summary>
    public async Task<ProgressionResource> GetReleaseProgression(ProjectId projectId,
        CancellationToken cancellationToken, int howManyRecentReleasesToInclude = 3)
    {
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetReleaseProgression)}", System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.project", projectId.ToString());
        activity?.SetTag("octopus.parameter.howManyRecentReleasesToInclude", howManyRecentReleasesToInclude);
        
        // The loading activity is stopped explicitly once loading ends, so its span measures only
        // the loads, not the whole method.
        using var loadActivity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetReleaseProgression)}.LoadData", System.Diagnostics.ActivityKind.Internal);
        var project = await queryExecutor.LoadRequiredAsync<Project>(projectId.Value, cancellationToken);
        var allTenantsForProject = await tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
        var authorizedEnvironments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
        
        // Only lifecycle-type channels are in this lookup, so every channel id and release below
        // belongs to one of them.
        var channelLookup = await LoadProjectChannelsFromDb(project, cancellationToken);
        var channelIds = channelLookup.Select(c => c.Key.Value.ToChannelId()).ToArray();

        var releases = await GetReleases(channelIds, project, queryExecutor, howManyRecentReleasesToInclude, cancellationToken);
        var deploymentsForRelease = await deploymentsForReleaseLoader.Get(queryExecutor, project, releases, cancellationToken);
        // Deployments the caller cannot view are dropped from the displayed list. The unfiltered
        // deploymentsForRelease is still passed to GetProgression, so next-deployment evaluation
        // sees every deployment.
        var deployments = deploymentsForRelease.UnrestrictedItems
            .Where(IsVisibleToUser)
            .Select(dashboardItemConverter.Convert)
            .ToArray();

        var projectTenantTags = allTenantsForProject
            .Select(tenant => new ProjectTenantTags(tenant, tagTesterFactory.TenantTagTesterFor(tenant.Map())))
            .ToList();

        var lifecycles = await lifecycleService.GetAllLifecycles(project, cancellationToken);
        
        loadActivity?.SetTag("octopus.result.lifecycles.length", lifecycles.Count);
        loadActivity?.SetTag("octopus.result.deployments.length", deployments.Length);
        loadActivity?.SetTag("octopus.result.projectTenantTags.length", projectTenantTags.Count);
        loadActivity?.SetTag("octopus.result.releases.length", releases.Count);
        loadActivity?.Stop();
        
        using var mapActivity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetReleaseProgression)}.Map", System.Diagnostics.ActivityKind.Internal);
        
        // Each channel starts with an empty set, so every channel appears in the result even if no
        // lifecycle matches it.
        var channelEnvironments = channelLookup
            .Select(c => c.Key)
            .Distinct()
            .ToDictionary(c => c, _ => new HashSet<StaticDeploymentEnvironment>());

        HashSet<StaticDeploymentEnvironment> environments = new();
        
        // Keeps each lifecycle's environments in the order FilterEnvironments yields them, unlike
        // the combined set, which is sorted by SortOrder only at the end.
        Dictionary<LifecycleId, List<StaticDeploymentEnvironment>> lifecycleEnv = new();
        foreach (var lifecycle in lifecycles)
        {
            var environmentsForLifecycle = lifecycle.FilterEnvironments(authorizedEnvironments).ToArray();
            environments.AddRange(environmentsForLifecycle); // don't filter by environment here (we want to track all environments in the lifecycle)
            lifecycleEnv[lifecycle.Id.ToLifecycleId()] = environmentsForLifecycle.ToList();
            
            // A channel with no lifecycle of its own inherits the project's lifecycle. Otherwise
            // IsMatch decides, and a channel gains the environments of every lifecycle that
            // matches it.
            foreach (var channel in channelLookup.Where(c => c.Value != null))
            {
                // Lifecycle used by this channel
                if ((channel.Value.LifecycleId is null && project.LifecycleId == lifecycle.Id) || 
                    lifecycle.IsMatch(channel.Value.LifecycleId))
                {
                    channelEnvironments[channel.Key].AddRange(environmentsForLifecycle);   
                }
            }
        }

        var dashboardItems = new DashboardItemsByRelease(deployments);

        // GetReleases only returns releases whose channel id is in channelLookup, so each release
        // here resolves to one of the loaded channels.
        var channelsByReleaseId = releases.ToDictionary(r => r.Id, r => GetChannel(r, channelLookup));
        // Channels shared by several releases are converted once. Keying by resource id lets each
        // release find its channel resource with GetValueOrDefault, which yields null if none was
        // created.
        var channelResourcesById = (await channelResourceCreator.CreateMany(channelsByReleaseId.Values.WhereNotNull().Distinct().ToArray(), cancellationToken)).ToDictionary(c => c.Id);

        // Release ids are unique after DistinctBy in GetReleases, so ToDictionary cannot hit a
        // duplicate key.
        var releaseResourcesById = releases.Select(r => r.ToReleaseResource()).ToDictionary(r => r.Id);
        
        mapActivity?.Stop();
        
        using var releaseProgression = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetReleaseProgression)}.ReleaseProgression", System.Diagnostics.ActivityKind.Internal);
        
        // Each Select wraps the previous anonymous object, so a.a.a.a.release is the original
        // release, a.a.a.tenants its tenants and a.a.lifecycle its lifecycle.
        // environments.ToList() hands each evaluation its own list built from the full environment
        // set.
        var releaseProgressionLookup = releases.Select(release => new { release, channel = channelsByReleaseId.GetValueOrDefault(release.Id) })
            .Select(a => new { a, tenants = GetTenants(a.channel, projectTenantTags) })
            .Select(a => new { a, lifecycle = GetLifecycle(project, a.a.channel, lifecycles) })
            .Select(a => new { a, progress = GetProgression(a.a.a.release, deploymentsForRelease, environments.ToList(), a.lifecycle, a.a.tenants) })
            .Select(a => new ReleaseProgressionResource
            {
                Release = releaseResourcesById[a.a.a.a.release.Id],
                Channel = a.a.a.a.channel == null ? null : channelResourcesById.GetValueOrDefault(a.a.a.a.channel.Id),
                HasUnresolvedDefect = a.a.a.a.release.HasUnresolvedDefect(),
                NextDeployments = a.progress.NextDeployments,
                Deployments = dashboardItems.For(a.a.a.a.release.Id.Value)
            }).ToList();
        
        releaseProgression?.SetTag("octopus.result.releaseprogression.length", releaseProgressionLookup.Count);
        releaseProgression?.Stop();
        
        return new ProgressionResource
        {
            Environments = environments.OrderBy(static e => e.SortOrder).Select(e => new ReferenceDataItem(e.Id, e.Name)).ToList(),
            ChannelEnvironments = channelEnvironments.ToDictionary(k => k.Key.Value, v => v.Value.Select(ce => new ReferenceDataItem(ce.Id, ce.Name))),
            LifecycleEnvironments = lifecycleEnv.ToDictionary(k => k.Key.Value, v => v.Value.Select(ce => new ReferenceDataItem(ce.Id, ce.Name))),
            Releases = releaseProgressionLookup
        };
    }
    
    /// <summary>
    /// Pairs a tenant with a tag tester built once per request, so GetTenants can test every
    /// release's channel without rebuilding testers.
    /// </summary>
    private class ProjectTenantTags(Tenant tenant, ITenantTagTester tagTester)
    {
        public Tenant Tenant { get; } = tenant;
        public ITenantTagTester TagTester { get; } = tagTester;
    }

    private class DashboardItemsByRelease(IEnumerable<DashboardItemResource> items)
    {
        /// <summary>
        /// Items are grouped by release id, with keys compared ignoring case. Within a release they
        /// are grouped by environment and listed newest first. StartTime is used when present and
        /// QueueTime otherwise, so a queued, unstarted deployment sorts by when it was queued.
        /// </summary>
        readonly Dictionary<string, Dictionary<DeploymentEnvironmentId, IEnumerable<DashboardItemResource>>> resourceDashboardItems = items.GroupBy(x => x.ReleaseId)
            .ToDictionary(x => x.Key.Value,
                x => x.GroupBy(x => x.EnvironmentId)
                    .ToDictionary(x => x.Key, i => i.OrderByDescending(x => x.StartTime ?? x.QueueTime).ToList().AsEnumerable()),
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A release with no visible deployments gets a fresh empty dictionary rather than null, so
        /// callers can always index or enumerate the result.
        /// </summary>
        public Dictionary<DeploymentEnvironmentId, IEnumerable<DashboardItemResource>> For(string releaseId)
        {
            if (!resourceDashboardItems.TryGetValue(releaseId, out var dashboardItems) || dashboardItems == null)
            {
                return new Dictionary<DeploymentEnvironmentId, IEnumerable<DashboardItemResource>>();    
            }

            return dashboardItems;
        }
    }

    /// <summary>
    /// Asks the query executor's access checker per item, so visibility follows the caller's
    /// permissions as applied by that checker.
    /// </summary>
    bool IsVisibleToUser(DashboardItem dashboardItem) => queryExecutor.GetAccessChecker<DashboardItem>().CanView(dashboardItem).IsAllowed;

    /// <summary>
    /// A null channel yields no tenants. Otherwise only tenants whose tags the channel applies to
    /// are kept, so one tenanted channel can narrow the tenant set for its releases.
    /// </summary>
    List<Tenant> GetTenants(Channel? channel, List<ProjectTenantTags> projectTenantTags)
    {
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetTenants)}", System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.channelId", channel?.Id);
        activity?.SetTag("octopus.parameter.projectTenantTags.length", projectTenantTags.Count);
        
        return channel is null
            ? new List<Tenant>()
            : projectTenantTags
                .Where(x => channel!.AppliesToTenant(x.TagTester))
                .Select(x => x.Tenant)
                .ToList();
    }

    /// <summary>
    /// The environmentIds parameter holds environment objects, not ids: the full set across all
    /// lifecycles. The lifecycle argument limits evaluation to the release's own path.
    /// </summary>
    LifecycleProgression GetProgression(Release release, UnrestrictedDeploymentsForRelease deploymentsForRelease,
        List<StaticDeploymentEnvironment> environmentIds, Lifecycle lifecycle, List<Tenant> projectTenants)
    {
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetProgression)}", System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.environmentIds.length", environmentIds.Count);
        activity?.SetTag("octopus.parameter.projectTenants.length", projectTenants.Count);
        activity?.SetTag("octopus.parameter.lifecycleId", lifecycle.Id);
        activity?.SetTag("octopus.parameter.releaseId", release.Id);
        
        // Picks out the summaries for this release from the project-wide deployment data before
        // evaluating.
        var deploymentSummaries = deploymentSummaryService.MapMatchingReleasesToUnrestrictedDeploymentSummaries(deploymentsForRelease, release.Id);
        
        return progressionEvaluator.Evaluate(
            release.HasUnresolvedDefect(),
            deploymentSummaries,
            environmentIds,
            lifecycle,
            projectTenants,
            release.ProjectId);
    }

    /// <summary>
    /// Combines two sources: releases already on the dashboard, and the newest releases per
    /// channel. The two lists are merged, deduplicated and sorted newest first by Assembled.
    /// </summary>
    async Task<List<Release>> GetReleases(ChannelId[] channelIds, Project project, IOctopusQueryExecutor queryExecutor, int howManyRecentReleasesToInclude, CancellationToken cancellationToken)
    {
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetReleases)}", System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.projectId", project.Id);
        activity?.SetTag("octopus.parameter.channelIds.length", channelIds.Length);
        activity?.SetTag("octopus.parameter.howManyRecentReleasesToInclude", howManyRecentReleasesToInclude);
        // Get all releases included in current release collage
        var releaseIds = dashboard.Get(true, project)
            .UnrestrictedItems
            .Select(db => db.ReleaseId)
            .Distinct()
            .ToList();

        var releases = await queryExecutor.LoadManyAsync<Release, ReleaseId>(releaseIds, cancellationToken);
        // Dashboard releases outside the lifecycle channels are discarded here and never reach the
        // result.
        var currentChannelReleases = releases.Where(x => channelIds.Contains(x.ChannelId)).ToList();
        // With exactly one channel that has dashboard releases, the cutoff is the newest of them.
        // For example, with N=3 and the newest dashboard release assembled at T5, the query
        // returns up to three releases assembled at T5 or later. With several channels, or none on
        // the dashboard, the cutoff is MinValue and each channel contributes its three newest
        // releases.
        var mostRecentlyDeployedAssembled = (channelIds.Length > 1 || !currentChannelReleases.Any()) ? DateTimeOffset.MinValue : currentChannelReleases.Max(m => m.Assembled);
        
        // Get the last X releases
        var allResults = new List<Release>();
        // Queries one channel at a time, so each channel gets its own Take limit rather than
        // sharing one across channels. An empty channel list runs no queries and returns an empty
        // list.
        foreach (var channelId in channelIds)
        {
            var channelReleases = await queryExecutor.Query<Release>()
                .Where(x => x.ProjectId == project.Id.ToProjectId() && x.ChannelId == channelId && x.Assembled >= mostRecentlyDeployedAssembled)
                .OrderByDescending(x => x.Assembled)
                .Take(howManyRecentReleasesToInclude)
                .ToListAsync(cancellationToken);

            allResults.AddRange(channelReleases);
        }

        // A dashboard release can also appear in a channel query result. DistinctBy keeps the
        // first occurrence by id, so each release is returned once.
        var distinctReleases = allResults
            .Concat(currentChannelReleases)
            .DistinctBy(r => r.Id)
            .OrderByDescending(o => o.Assembled)
            .ToList();

        activity?.SetTag("octopus.result.releases.length", distinctReleases.Count);
        return distinctReleases;
    }

    /// <summary>
    /// Returns null when the release's channel is not in the lookup, for example a non-lifecycle
    /// channel.
    /// </summary>
    static Channel? GetChannel(Release release, Dictionary<ChannelId, Channel?> channelLookup) =>
        channelLookup.GetValueOrDefault(release.ChannelId.Value.ToChannelId());

    /// <summary>
    /// Single requires exactly one matching lifecycle: the channel's own lifecycle if set, or else
    /// the project's. Zero or several matches throw InvalidOperationException.
    /// </summary>
    static Lifecycle GetLifecycle(Project project, Channel? channel, IEnumerable<Lifecycle> lifecycles)
    {
        var lifecycleList = lifecycles.ToList();
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(GetLifecycle)}", System.Diagnostics.ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.channelId", channel!.Id);
        activity?.SetTag("octopus.parameter.projectId", project.Id);
        activity?.SetTag("octopus.parameter.lifecycles.length", lifecycleList.Count());
        
        return channel!.LifecycleId is not null
            ? lifecycleList.Single(l => l.IsMatch(channel.LifecycleId))
            : lifecycleList.Single(l => l.Id == project.LifecycleId);
    }

    /// <summary>
    /// Keeps only lifecycle-type channels. The nullable value type lets callers use
    /// GetValueOrDefault and null checks uniformly. Duplicate channel ids would make ToDictionary
    /// throw.
    /// </summary>
    async Task<Dictionary<ChannelId, Channel?>> LoadProjectChannelsFromDb(Project project, CancellationToken cancellationToken)
    {
        using var activity = OpenTelemetry.ActivitySources.Default.StartActivity($"{nameof(ProgressionViewActionController)}.{nameof(LoadProjectChannelsFromDb)}", System.Diagnostics.ActivityKind.Internal);
        
        activity?.SetTag("octopus.parameter.projectId", project.Id);
        var projectId = project.Id.ToProjectId();
        var channels = (await channelDocumentStore.GetForProjectAsync(projectId, cancellationToken))
            .Where(x => x.Type == ChannelType.Lifecycle)
            .ToList();

        activity?.SetTag("octopus.result.channels.length", channels.Count);
        return channels.ToDictionary(d => d.Id.ToChannelId(), d => (Channel?)d);
    }
}
