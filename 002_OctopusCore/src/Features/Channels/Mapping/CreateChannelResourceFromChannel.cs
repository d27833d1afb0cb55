/*
 * Maps Channel documents to ChannelResource API objects, copying the channel's own fields directly
 * and then enriching each resource with data from its project, lifecycle, version rules, tenant
 * tags, Git rules, custom fields and links. Create handles one channel and loads everything on
 * demand. CreateMany first batch-loads the projects and template-expanded deployment processes for
 * all channels into dictionaries keyed by project id, then maps the channels one by one against
 * those caches. Whenever a cache is null or lacks an entry, the same data is fetched from the
 * stores instead, so both paths build resources the same way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes.Api;
using Octopus.Core.ShouldNeverHappen;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using ChannelTypes = CalvaDor.MessageContracts.Features.Projects.Channels.ChannelTypes;

namespace Octopus.Core.Features.Channels.Mapping;

internal class CreateChannelResourceFromChannel(
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    IReadOnlyDocumentStore<LifecycleBase, string> lifecycleDocumentStore,
    IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
    ICanonicalActionNameMapper canonicalActionNameMapper,
    ICanonicalTagNameMapper canonicalTagNameMapper,
    IProcessTemplateStepExpander processTemplateStepExpander)
    : ICreateChannelResourceFromChannel
{
    /// <summary>
    /// Passes no caches, so the project, lifecycle and any deployment process are all read from the
    /// stores for this one channel.
    /// </summary>
    public async Task<ChannelResource> Create(Channel source, CancellationToken cancellationToken)
    {
        return await CreateResourceInternal(source,
            loadedProjectsCache: null,
            loadedDeploymentProcessesCache: null,
            cancellationToken);
    }

    public async Task<IReadOnlyCollection<ChannelResource>> CreateMany(IReadOnlyCollection<Channel> allChannels, CancellationToken cancellationToken)
    {
        // The HashSet collapses channels that share a project into one id, so each project is
        // requested once; projects the store doesn't return are simply absent and are fetched
        // singly later.
        var allProjects = await projectDocumentStore.TryGetManyAsync(allChannels.Select(c => c.ProjectId.Value).ToHashSet(), cancellationToken);

        var loadedProjectsCache = allProjects.ToDictionary(p => p.Id.ToProjectId(), p => p);

        var allProjectReferences = allProjects
            .Select(p => ProjectReference.FromProjectPath(p, p.ToProjectPath()))
            .ToList();

        // Only ids of type DeploymentProcessDatabaseId are kept, so a project whose reference
        // yields any other kind of id, or none, gets no cached process.
        var deploymentProcessIds = allProjectReferences.Select(r => r.DeploymentProcessId).OfType<DeploymentProcessDatabaseId>().ToList();

        var deploymentProcessesForProjectLifecycles = await deploymentProcessStore.TryGetManyAsync(deploymentProcessIds, cancellationToken);
        var expandedDeploymentProcesses = new List<DeploymentProcess>(deploymentProcessesForProjectLifecycles.Count);
        foreach (var deploymentProcess in deploymentProcessesForProjectLifecycles)
        {
            // We need to expand all of the deployment process templates, so that
            // we can correctly map the channel steps for the PackageReference
            // deploymentActionId -> name mapping, and any legacy mapping that is required if the Channel doesn't contain the
            // action id in the supported steps
            var expandedDeploymentProcess = await processTemplateStepExpander.TryExpand(deploymentProcess, cancellationToken);
            expandedDeploymentProcesses.Add(expandedDeploymentProcess);
        }

        // Keyed by each process's own ProjectId, which must be unique across the loaded processes
        // or ToDictionary throws; later lookups use the project's id converted with ToProjectId.
        var loadedDeploymentProcessesCache = expandedDeploymentProcesses.ToDictionary(d => d.ProjectId, d => d);

        var mapped = new List<ChannelResource>(allChannels.Count);

        // Channels are mapped one at a time, and the result keeps the input order.
        foreach (var sourceChannel in allChannels)
        {
            mapped.Add(
                await CreateResourceInternal(sourceChannel,
                    loadedProjectsCache,
                    loadedDeploymentProcessesCache,
                    cancellationToken));
        }

        return mapped;
    }

    async Task<ChannelResource> CreateResourceInternal(Channel source,
        IReadOnlyDictionary<ProjectId, Project>? loadedProjectsCache,
        IReadOnlyDictionary<ProjectId, DeploymentProcess>? loadedDeploymentProcessesCache,
        CancellationToken cancellationToken)
    {
        // A null channel is reported through ThisShouldNeverHappen; if that call returns, the
        // caller gets null rather than a resource.
        if (source == null)
        {
            ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({GetType()}) #FixOurNullability.");
            return null!;
        }

        var metadata = source.GetMetadata();
        // LifecycleId set here is only provisional: EnrichResource overwrites it unless the loaded
        // lifecycle is an EphemeralEnvironmentLifecycle, and because the lookup accepts an id or a
        // name, the final value is the found lifecycle's Id.
        var target = new ChannelResource
        {
            Id = source.Id,
            Description = source.Description,
            IsDefault = source.IsDefault,
            LifecycleId = source.Type == ChannelType.EphemeralEnvironment ? null : source.LifecycleId?.Value, // Ephemeral Environment channels mean we don't know the parent Lifecycle until the Ephemeral Environment is created
            Name = source.Name,
            Type = source.Type == ChannelType.EphemeralEnvironment ? ChannelTypes.EphemeralEnvironment : ChannelTypes.Lifecycle,
            ProjectId = source.ProjectId,
            Slug = source.Slug,
            SpaceId = source.SpaceId,
            EphemeralEnvironmentNameTemplate = source.EphemeralEnvironmentNameTemplate,
            AutomaticEphemeralEnvironmentDeployments = source.AutomaticEphemeralEnvironmentDeployments,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };

        await EnrichResource(source, target, loadedProjectsCache, loadedDeploymentProcessesCache, cancellationToken);
        return target;
    }

    /// <summary>
    /// Resolves the documents a channel refers to and fills the remaining fields: lifecycle data,
    /// version rules, tenant tags, Git rules, custom fields and links.
    /// </summary>
    private async Task EnrichResource(Channel source,
        ChannelResource target,
        IReadOnlyDictionary<ProjectId, Project>? loadedProjectsCache,
        IReadOnlyDictionary<ProjectId, DeploymentProcess>? loadedDeploymentProcessesCache,
        CancellationToken cancellationToken)
    {
        Project project;
        // Uses the batch-loaded project when present; with no cache or a miss, the project is
        // loaded from the store.
        if (loadedProjectsCache == null || !loadedProjectsCache.TryGetValue(source.ProjectId, out project!))
        {
            project = await projectDocumentStore.GetAsync(source.ProjectId.Value, cancellationToken);
        }

        // Channels without a LifecycleId skip the lookup and leave lifecycle null; otherwise it is
        // resolved by id or name through a full-table cache, read with all permissions.
        var lifecycle = source.LifecycleId != null
            ? await lifecycleDocumentStore.WithFullTableCache("Nevermore doesn't support Equals in Where expressions (Used by GetByIdOrName)").AsUserWithAllPermissions()
                .GetByIdOrName(source.LifecycleId, cancellationToken)
            : null;

        switch (lifecycle)
        {
            case EphemeralEnvironmentLifecycle ephemeralEnvironmentLifecycle:
                // We don't know the lifecycle id yet, until an Ephemeral Environment is created, so just return the ParentEnvironmentId
                target.ParentEnvironmentId = ephemeralEnvironmentLifecycle.ParentEnvironmentId;
                break;
            // Any other lifecycle, or none, overwrites LifecycleId with the found Id or null, and
            // ParentEnvironmentId stays unset.
            default:
                target.LifecycleId = lifecycle?.Id; // lifecycleId can be null if it's ephemeral env channel
                break;
        }

        // Each version rule is mapped asynchronously in source order, sharing the project and the
        // process cache resolved above.
        target.Rules = await source.Rules
            .ToAsyncEnumerable()
            .Select(async (rule, ct) => await MapChannelVersionRuleModelToResource(rule, project, loadedDeploymentProcessesCache, ct))
            .ToListAsync(cancellationToken);

        // Tag ids become canonical tag names; ids the mapper cannot resolve give null and are
        // dropped, and ReplaceAll discards any tags already on the resource.
        target.TenantTags.ReplaceAll(source.TenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value)).WhereNotNull());
        target.GitReferenceRules = source.GitReferenceRules.Select(rule => rule.Value).ToList();
        // Each Git resource rule is copied with its dependency actions flattened into slug and
        // dependency-name pairs.
        target.GitResourceRules = source.GitResourceRules.Select(rule => new ChannelGitResourceRuleResource
        {
            Id = rule.Id,
            GitDependencyActions = rule.GitDependencies.Select(d => new DeploymentActionGitDependencyResource(d.DeploymentActionSlug, d.GitDependencyName)).ToList(),
            Rules = rule.Rules.Select(r => r.Value).ToList()
        }).ToList();
        target.CustomFieldDefinitions = source.CustomFieldDefinitions.Select(d => new ChannelCustomFieldDefinitionResource
        {
            FieldName = d.FieldName,
            Description = d.Description
        }).ToList();

        var projectRoute = Routes.Route.Api.ForSpace(source.SpaceId).ForProject(source.ProjectId.ToProjectPath());
        var projectChannelRoute = projectRoute.Channels;

        // Self is fully resolved with the channel id, Releases only partially through
        // ResolvePartial, and Project points at the project's get route as is.
        target.Links = LinkCollection.Self(UrlTemplate.Resolve(projectChannelRoute.Get, new {channelId = source.Id}))
            .Add("Releases", UrlTemplate.ResolvePartial(projectChannelRoute.GetReleases, new {channelId = source.Id}))
            .Add("Project", projectRoute.Get);
    }

    /// <summary>
    /// Maps one version rule; how its action references become ActionPackages and LegacyActions
    /// depends on whether the project is stored in Git.
    /// </summary>
    async Task<ChannelVersionRuleResource> MapChannelVersionRuleModelToResource(ChannelVersionRule rule,
        Project project,
        IReadOnlyDictionary<ProjectId, DeploymentProcess>? loadedDeploymentProcessesCache,
        CancellationToken cancellationToken)
    {
        var resource = new ChannelVersionRuleResource
        {
            Id = rule.Id,
            VersionRange = rule.VersionRange,
            Tag = rule.Tag
        };

        if (project.PersistenceSettings is GitPersistenceSettings)
        {
            // Git-persisted projects store deployment action IDs ('golden' IDs that never change),
            // so ActionId maps directly to PackageReference.DeploymentActionId.
            resource.ActionPackages = rule.DeploymentActionPackages.Select(p => new DeploymentActionPackageResource {DeploymentAction = p.DeploymentActionId, PackageReference = p.PackageReferenceId}).ToList();
            // In this branch LegacyActions holds the raw action ids, whereas the database branch
            // below turns them into canonical names.
            resource.LegacyActions = rule.DeploymentActionPackages.Select(ap => ap.DeploymentActionId.Value).ToReferenceCollection();
            return resource;
        }

        // Only database-backed projects reach here; the converted id serves both the cache lookup
        // and the action name mapper.
        var projectId = project.Id.ToProjectId();

        DeploymentProcess? loadedDeploymentProcess;
        // On a cache miss, or with no cache, the process is loaded with all permissions and its
        // templates expanded, matching what CreateMany caches.
        if (loadedDeploymentProcessesCache == null || !loadedDeploymentProcessesCache.TryGetValue(projectId, out loadedDeploymentProcess))
        {
            var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
            // The ! assumes every project reaching this branch has a deployment process id.
            loadedDeploymentProcess = await deploymentProcessStore.AsUserWithAllPermissions("DeploymentActionPackageNameMapper reads the deployment process to map packages, regardless of permissions")
                .GetAsync(projectReference.DeploymentProcessId!, cancellationToken);

            var expandedDeploymentProcess = await processTemplateStepExpander.TryExpand(loadedDeploymentProcess, cancellationToken);
            loadedDeploymentProcess = expandedDeploymentProcess;
        }

        // Package references are turned into names using the expanded process, so steps that come
        // from templates can be matched as well.
        resource.ActionPackages = DeploymentActionPackageNameMapper.MapToNames(loadedDeploymentProcess, rule.DeploymentActionPackages);

        var legacyActions = rule.DeploymentActionPackages.Select(ap => ap.DeploymentActionId.Value).ToReferenceCollection();
        // Action ids are translated to canonical names for this project; the call starts here and
        // is awaited on the next line.
        var canonicalizedLegacyActions = canonicalActionNameMapper.GetNamesFromIds(projectId, legacyActions, cancellationToken);
        resource.LegacyActions = (await canonicalizedLegacyActions).ToReferenceCollection();

        return resource;
    }
}
