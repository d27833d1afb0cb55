/*
 * Resolves which lifecycle governs a release, channel or project, and which deployment
 * environments those lifecycles can reach. A release or channel without its own lifecycle falls
 * back to the project's default, read through the project store. Environment queries load a whole
 * environment table once, then filter it in memory against the phases of the lifecycles found. A
 * lifecycle with no phases, or with any phase that can target any environment, opens up every
 * environment. Ephemeral environments are added whenever an ephemeral-environment lifecycle names
 * their parent, and the by-project variants regroup the results into a lookup keyed by project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Model.Lifecycles
{
    public partial class LifecycleService : ILifecycleService
    {
        /// <summary>
        /// Read-only stores, several of them typed views over the same data: the base-typed stores
        /// can return any lifecycle or environment kind, while the subtype stores yield only that
        /// kind.
        /// </summary>
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        readonly IReadOnlyDocumentStore<LifecycleBase, string> lifecycleBaseDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticDeploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentDeploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public LifecycleService(
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<LifecycleBase, string> lifecycleBaseDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticDeploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentDeploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.lifecycleBaseDocumentStore = lifecycleBaseDocumentStore;
            this.staticDeploymentEnvironmentDocumentStore = staticDeploymentEnvironmentDocumentStore;
            this.parentDeploymentEnvironmentDocumentStore = parentDeploymentEnvironmentDocumentStore;
            this.ephemeralDeploymentEnvironmentDocumentStore = ephemeralDeploymentEnvironmentDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<Lifecycle> GetLifecycle(Release release, CancellationToken cancellationToken)
        {
            // A release with no channel uses the lifecycle set on its project.
            if (release.ChannelId == null)
                return await GetDefaultLifecycle(release.ProjectId, cancellationToken);

            // Only the channel read ignores the caller's permissions; the lifecycle reads that
            // follow use the stores' default query options.
            var channel = await channelDocumentStore.Get(
                release.ChannelId.Value,
                queryOptions: QueryOptions.AsUserWithAllPermissions(),
                cancellationToken);

            return await GetLifecycle(channel, cancellationToken);
        }

        /// <summary>
        /// The fallback path yields a plain Lifecycle, so a release without a channel never
        /// resolves to any other LifecycleBase kind.
        /// </summary>
        public async Task<LifecycleBase> GetLifecycleBase(Release release, CancellationToken cancellationToken)
        {
            if (release.ChannelId == null)
                return await GetDefaultLifecycle(release.ProjectId, cancellationToken);

            var channel = await channelDocumentStore.Get(
                release.ChannelId.Value,
                queryOptions: QueryOptions.AsUserWithAllPermissions(),
                cancellationToken);

            return await GetLifecycleBase(channel, cancellationToken);
        }

        async Task<Lifecycle> GetDefaultLifecycle(ProjectId projectId, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);

            return await lifecycleDocumentStore.GetAsync(project.LifecycleId, cancellationToken);
        }

        public async Task<Lifecycle> GetLifecycle(Channel channel, CancellationToken cancellationToken)
        {
            // A channel with no lifecycle of its own inherits the project's default, so every
            // channel resolves to some lifecycle.
            if (channel.LifecycleId == null)
                return await GetDefaultLifecycle(channel.ProjectId, cancellationToken);
            
            return await lifecycleDocumentStore.GetAsync(channel.LifecycleId.Value, cancellationToken);
        }

        public async Task<LifecycleBase> GetLifecycleBase(Channel channel, CancellationToken cancellationToken)
        {
            if (channel.LifecycleId == null)
                return await GetDefaultLifecycle(channel.ProjectId, cancellationToken);

            // Unlike GetLifecycle, this reads the base store, so a channel pointing at a
            // non-Lifecycle kind such as an ephemeral-environment lifecycle is returned rather
            // than missed.
            return await lifecycleBaseDocumentStore.GetAsync(channel.LifecycleId.Value, cancellationToken);
        }

        public async Task<Lifecycle> GetLifecycleAsUserWithAllPermissions(Release release,
            CancellationToken cancellationToken)
        {
            if (release.ChannelId == null)
                return await GetDefaultLifecycleAsUserWithAllPermissions(release.ProjectId, cancellationToken);

            var channel = await channelDocumentStore.Get(
                release.ChannelId.Value,
                queryOptions: QueryOptions.AsUserWithAllPermissions(),
                cancellationToken);

            // Same fallback chain as GetLifecycle, but every read in it, including the project
            // read, bypasses the caller's permissions.
            if (channel.LifecycleId == null)
                return await GetDefaultLifecycleAsUserWithAllPermissions(channel.ProjectId, cancellationToken);

            // Lifecycles are served from the full-table cache here, so a lifecycle changed since
            // the cache was filled may be returned in its older form.
            return await lifecycleDocumentStore
                .AsUserWithAllPermissions()
                .WithFullTableCache() // Lifecycle is static and tiny
                .GetByIdOrName(channel.LifecycleId, cancellationToken);
        }

        public async Task<LifecycleBase> GetLifecycleBaseAsUserWithAllPermissions(Release release,
            CancellationToken cancellationToken)
        {
            if (release.ChannelId == null)
                return await GetDefaultLifecycleBaseAsUserWithAllPermissions(release.ProjectId, cancellationToken);

            var channel = await channelDocumentStore.Get(
                release.ChannelId.Value,
                queryOptions: QueryOptions.AsUserWithAllPermissions(),
                cancellationToken);

            if (channel.LifecycleId == null)
                return await GetDefaultLifecycleBaseAsUserWithAllPermissions(channel.ProjectId, cancellationToken);

            return await lifecycleBaseDocumentStore
                .AsUserWithAllPermissions()
                .WithFullTableCache() // Lifecycle is static and tiny
                .GetAsync(channel.LifecycleId.Value, cancellationToken);
        }

        /// <summary>
        /// Neither read here uses the table cache, unlike the channel-lifecycle path above.
        /// </summary>
        async Task<Lifecycle> GetDefaultLifecycleAsUserWithAllPermissions(ProjectId projectId,
            CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore
                .AsUserWithAllPermissions()
                .GetAsync(projectId.Value, cancellationToken);

            return await lifecycleDocumentStore
                .AsUserWithAllPermissions()
                .GetAsync(project.LifecycleId, cancellationToken);
        }

        async Task<LifecycleBase> GetDefaultLifecycleBaseAsUserWithAllPermissions(ProjectId projectId,
            CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore
                .AsUserWithAllPermissions()
                .GetAsync(projectId.Value, cancellationToken);

            return await lifecycleBaseDocumentStore
                .AsUserWithAllPermissions()
                .GetAsync(project.LifecycleId, cancellationToken);
        }

        /// <summary>
        /// Collects every lifecycle the project can deploy through: the lifecycles named by its
        /// channels plus the project's own default.
        /// </summary>
        public async Task<IReadOnlyList<Lifecycle>> GetAllLifecycles(Project project, CancellationToken cancellationToken)
        {
            var projectId = project.Id.ToProjectId();
            // Channels that inherit the project lifecycle have a null LifecycleId and are dropped
            // here; the inherited lifecycle is covered by the explicit Add below.
            var ids = (await channelDocumentStore.GetForProjectAsync(projectId, queryOptions: QueryOptions.AsUserWithAllPermissions(), cancellationToken))
                .Select(c => c.LifecycleId)
                .WhereNotNull()
                .ToReferenceCollection();
            // The project default is always added, even when every channel sets its own lifecycle,
            // so the result always includes it.
            ids.Add(project.LifecycleId.ToLifecycleIdOrName());

            return (await lifecycleDocumentStore.AsUserWithAllPermissions().FindAsync(ids, cancellationToken)).ToList();
        }

        /// <summary>
        /// Same id collection as GetAllLifecycles, but read through the base store so non-Lifecycle
        /// kinds come back too.
        /// </summary>
        public async Task<IReadOnlyList<LifecycleBase>> GetAllLifecycleBases(Project project, CancellationToken cancellationToken)
        {
            var projectId = project.Id.ToProjectId();
            var ids = (await channelDocumentStore.GetForProjectAsync(projectId, queryOptions: QueryOptions.AsUserWithAllPermissions(), cancellationToken))
                .Select(c => c.LifecycleId)
                .WhereNotNull()
                .ToReferenceCollection();
            ids.Add(project.LifecycleId.ToLifecycleIdOrName());

            return (await lifecycleBaseDocumentStore.AsUserWithAllPermissions().FindAsync(ids, cancellationToken)).ToList();
        }

        /// <summary>
        /// Unlike GetAllLifecycleBases, this resolves each channel's lifecycle with the project
        /// default standing in for a null, so the default is included only if some channel inherits
        /// it. A project with no channels yields an empty list. Both reads use default query
        /// options.
        /// </summary>
        async Task<IReadOnlyList<LifecycleBase>> GetChannelReferencedLifecycleBases(Project project,
            CancellationToken cancellationToken)
        {
            var projectId = project.Id.ToProjectId();
            var ids = (await channelDocumentStore.GetForProjectAsync(projectId, cancellationToken))
                .Select(c => c.LifecycleId ?? project.LifecycleId.ToLifecycleIdOrName())
                .ToReferenceCollection();

            return (await lifecycleBaseDocumentStore.FindAsync(ids, cancellationToken)).ToList();
        }

        /// <summary>
        /// Static environments reachable through the channels' lifecycles, plus any ephemeral
        /// environments under parents named by ephemeral-environment lifecycles. Other environment
        /// kinds, such as parent environments, are never returned themselves, and unlike
        /// GetEnvironmentsForAllLifecyclesInProject the result is not sorted by SortOrder.
        /// </summary>
        public async Task<IReadOnlyList<DeploymentEnvironmentBase>> GetEnvironmentsForChannelReferencedLifecycles(
            Project project, CancellationToken cancellationToken)
        {
            var lifecycles = await GetChannelReferencedLifecycleBases(project, cancellationToken);
            var allEnvironments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query()
                .ToListAsync(cancellationToken);

            // OfType keeps only plain Lifecycle instances, so ephemeral-environment lifecycles
            // never trigger the all-environments branch and contribute only through
            // GetEphemeralEnvironmentsForParents.
            if (IsAnyLifecycleUsingAllEnvironments(lifecycles.OfType<Lifecycle>()))
            {
                return allEnvironments.OfType<StaticDeploymentEnvironment>()
                    .Concat(GetEphemeralEnvironmentsForParents(allEnvironments, lifecycles).Cast<DeploymentEnvironmentBase>())
                    .ToArray();
            }
            // Example: phases targeting env-1 and env-2 in one lifecycle and env-2 in another give
            // the id set {env-1, env-2}; static environments outside it are dropped. With no
            // channels the set is empty and only ephemeral results remain, which are also empty
            // then.
            var targetEnvironmentIds = lifecycles.OfType<Lifecycle>()
                .SelectMany(lifecycle => lifecycle.Phases)
                .SelectMany(phase => phase.AllDeploymentTargets)
                .ToReferenceCollection();

            return allEnvironments.OfType<StaticDeploymentEnvironment>()
                .Where(e => targetEnvironmentIds.Contains(e.Id.ToDeploymentEnvironmentId()))
                .Concat(GetEphemeralEnvironmentsForParents(allEnvironments, lifecycles).Cast<DeploymentEnvironmentBase>())
                .ToArray();
        }

        /// <summary>
        /// An ephemeral environment is returned when its ParentEnvironmentId matches an environment
        /// in the given list whose id some ephemeral-environment lifecycle names as its parent. A
        /// parent id missing from the list therefore yields no children.
        /// </summary>
        IReadOnlyList<EphemeralDeploymentEnvironment> GetEphemeralEnvironmentsForParents(IReadOnlyList<DeploymentEnvironmentBase> environments, IReadOnlyList<LifecycleBase> lifecycles)
        {
            var targetParentEnvironmentIds = lifecycles.OfType<EphemeralEnvironmentLifecycle>().Select(x => x.ParentEnvironmentId);
            var parentEnvironments = environments.Where(e => targetParentEnvironmentIds.Contains(e.Id.ToDeploymentEnvironmentId()));
            return environments
                .OfType<EphemeralDeploymentEnvironment>()
                .Where(e => parentEnvironments.Any(p => p.Id == e.ParentEnvironmentId))
                .ToArray();
        }

        /// <summary>
        /// Takes the environment list from the caller so one loaded table can be reused across
        /// calls; the lifecycle set comes from GetAllLifecycles, so it always includes the project
        /// default.
        /// </summary>
        public async Task<IReadOnlyList<StaticDeploymentEnvironment>> GetEnvironmentsForAllLifecycles(
            IReadOnlyList<StaticDeploymentEnvironment> environments, Project project,
            CancellationToken cancellationToken)
        {
            var lifecycles = await GetAllLifecycles(project, cancellationToken);
            return GetEnvironmentsForAllLifecyclesInProject(environments, lifecycles, project);
        }

        public async Task<IReadOnlyList<StaticDeploymentEnvironment>> GetEnvironmentsForAllLifecycles(
            Project project, CancellationToken cancellationToken)
        {
            // Loads the whole static environment table from its cache, without
            // ForAllSpacePartitions, unlike the cross-space variant below.
            var environments = await staticDeploymentEnvironmentDocumentStore.WithFullTableCache().Query()
                .ToListAsync(cancellationToken);
            return await GetEnvironmentsForAllLifecycles(environments, project, cancellationToken);
        }

        public async Task<ILookup<ProjectId, StaticDeploymentEnvironment>> GetStaticEnvironmentsForAllLifecyclesByProject(
                Project[] projects, CancellationToken cancellationToken)
        {
            // The environment table and every project's lifecycles are each fetched once up front,
            // then matched per project in memory.
            var environments = await staticDeploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            var lifecyclesByProject = await GetAllLifecyclesByProject(projects, cancellationToken);
            var environmentsLookup = new List<ProjectIdAndEnvironment>();
            foreach (var project in projects)
            {
                if (project.Id == null)
                    throw new ArgumentNullException(project.Id);
                var projectId = project.Id.ToProjectId();
                // Each project's lifecycle sequence is materialized so the filtering can test it
                // against the shared environment list.
                var lifecycles = lifecyclesByProject[projectId].ToArray();
                var projectEnvironments = GetEnvironmentsForAllLifecyclesInProject(environments, lifecycles, project);
                environmentsLookup.AddRange(projectEnvironments.Select(e => new ProjectIdAndEnvironment(projectId, e)));
            }
            // Projects that end up with no environments add no pairs, so they have no group in the
            // lookup; indexing the lookup with their id gives an empty sequence.
            return environmentsLookup.ToLookup(kvp => kvp.ProjectId, kvp => kvp.Environment);
        }

        public async Task<ILookup<ProjectId, StaticDeploymentEnvironment>> GetStaticEnvironmentsForAllLifecyclesByProjectAcrossAllSpaces(Project[] projects, CancellationToken cancellationToken)
        {
            // Reads static environments from every space partition at once, so they must be split
            // by space before matching.
            var environments = await staticDeploymentEnvironmentDocumentStore.ForAllSpacePartitions().WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Grouping by SpaceId keeps each project matched only against environments in its own
            // space.
            var environmentsBySpaceId = environments.GroupBy(e => e.SpaceId).ToDictionary(g => g.Key, g => g.ToArray());
            var lifecyclesByProject = await GetAllLifecyclesByProjectAcrossAllSpaces(projects, cancellationToken);
            var environmentsLookup = new List<ProjectIdAndEnvironment>();
            foreach (var project in projects)
            {
                if (project.Id == null)
                    throw new ArgumentNullException(project.Id);
                var projectId = project.Id.ToProjectId();
                var lifecycles = lifecyclesByProject[projectId].ToArray();
                // A space with no static environments at all has no group, so its projects get an
                // empty list.
                var spaceEnvironments = environmentsBySpaceId.TryGetValue(project.SpaceId, out var found) ? found : Array.Empty<StaticDeploymentEnvironment>();
                var projectEnvironments = GetEnvironmentsForAllLifecyclesInProject(spaceEnvironments, lifecycles, project);
                environmentsLookup.AddRange(projectEnvironments.Select(e => new ProjectIdAndEnvironment(projectId, e)));
            }
            return environmentsLookup.ToLookup(kvp => kvp.ProjectId, kvp => kvp.Environment);
        }

        /// <summary>
        /// Static and pure, so callers can pass lists already in memory. The all-environments case
        /// returns the given list as it stands, in its original order; otherwise only targeted
        /// environments are kept, sorted by SortOrder. An empty lifecycle list makes the any-check
        /// false and the id set empty, so the result is empty.
        /// </summary>
        public static IReadOnlyList<StaticDeploymentEnvironment> GetEnvironmentsForAllLifecyclesInProject(
            IReadOnlyList<StaticDeploymentEnvironment> environments,
            IReadOnlyList<Lifecycle> lifecycles,
            Project project)
        {
            if (IsAnyLifecycleUsingAllEnvironments(lifecycles))
            {
                return environments;
            }

            // Flattens every phase target across all lifecycles into one id set; an environment
            // reached by several lifecycles still appears once, since each environment is tested
            // only once.
            var targetEnvironmentIds = lifecycles
                .SelectMany(lifecycle => lifecycle.Phases)
                .SelectMany(phase => phase.AllDeploymentTargets)
                .ToReferenceCollection();
            
            return environments
                .Where(e => targetEnvironmentIds.Contains(e.Id.ToDeploymentEnvironmentId()))
                .OrderBy(e => e.SortOrder)
                .ToArray();
        }

        private record ProjectLifecycleKey(ProjectId ProjectId, LifecycleIdOrName LifecycleIdOrName);

        /// <summary>
        /// Flat pair of a project id and one of its environments, built per project and then
        /// grouped into the returned lookup.
        /// </summary>
        public record ProjectIdAndEnvironment(ProjectId ProjectId, StaticDeploymentEnvironment Environment);

        /// <summary>
        /// A lifecycle with zero phases counts as open to all environments, as does one with any
        /// phase flagged CanTargetAnyEnvironment. An empty sequence returns false.
        /// </summary>
        static bool IsAnyLifecycleUsingAllEnvironments(IEnumerable<Lifecycle> lifecycles)
        {
            return lifecycles
                .Any(lifecycle => lifecycle.Phases.Count == 0 || lifecycle.Phases.Any(phase => phase.CanTargetAnyEnvironment));
        }
    }
}
