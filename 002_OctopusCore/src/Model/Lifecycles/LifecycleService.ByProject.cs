/*
 * Works out which environments one project's lifecycles can reach, and which lifecycles each of a
 * batch of projects uses. A project's lifecycles come from its channels plus the project's own
 * lifecycle. Their ids or names are fetched in one batch and grouped back per project. The two
 * per-project wrappers differ only in the stores they pass to the static core method: both read
 * with all permissions, and one also reads across all space partitions.
 */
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
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Model.Lifecycles
{
    public partial class LifecycleService
    {
        /// <summary>
        /// Every environment that any of the project's lifecycles (its channels' and its own) can
        /// reach, static ones and the ephemeral ones under a parent named by an ephemeral
        /// environment lifecycle; a null type filter keeps every type.
        /// </summary>
        public async Task<IReadOnlyList<DeploymentEnvironmentBase>> GetBaseEnvironmentsForAllLifecyclesForProject(
            Project project,
            CancellationToken cancellationToken,
            DeploymentEnvironmentType[]? environmentTypes = null)
        {
            var lifecycles = await GetAllLifecycleBases(project, cancellationToken);
            // Every environment is read through the full table cache, and both the static filter
            // and the ephemeral lookup below work on this one list.
            var allEnvironments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query()
                .ToListAsync(cancellationToken);

            var staticEnvironments = allEnvironments.OfType<StaticDeploymentEnvironment>().ToArray();
            // Unless the all-environments check passes, static environments are narrowed to those
            // that appear as a deployment target in some phase.
            if (!IsAnyLifecycleUsingAllEnvironments(lifecycles.OfType<Lifecycle>()))
            {
                // Only lifecycles of type Lifecycle feed this filter, while every lifecycle base
                // is passed to the ephemeral lookup.
                var targetEnvironmentIds = lifecycles.OfType<Lifecycle>()
                    .SelectMany(lifecycle => lifecycle.Phases)
                    .SelectMany(phase => phase.AllDeploymentTargets)
                    .ToReferenceCollection();
                staticEnvironments = staticEnvironments
                    .Where(e => targetEnvironmentIds.Contains(e.Id.ToDeploymentEnvironmentId()))
                    .ToArray();
            }

            return staticEnvironments
                .Cast<DeploymentEnvironmentBase>()
                .Concat(GetEphemeralEnvironmentsForParents(allEnvironments, lifecycles))
                .Where(e => environmentTypes == null || environmentTypes.Contains(e.Type))
                .OrderBy(e => e.SortOrder)
                .ToArray();
        }

        /// <summary>
        /// The lifecycles of each project, by the same rule as GetAllLifecycles: the channels'
        /// own lifecycles and the project lifecycle, read with full permissions.
        /// </summary>
        Task<ILookup<ProjectId, Lifecycle>> GetAllLifecyclesByProject(Project[] projects, CancellationToken cancellationToken)
            => GetAllLifecyclesByProject(projects,
                channelDocumentStore.AsUserWithAllPermissions(),
                lifecycleDocumentStore.AsUserWithAllPermissions(),
                cancellationToken);

        /// <summary>
        /// The stores also span all space partitions, so projects from different spaces can be
        /// resolved in one call.
        /// </summary>
        Task<ILookup<ProjectId, Lifecycle>> GetAllLifecyclesByProjectAcrossAllSpaces(Project[] projects, CancellationToken cancellationToken)
            => GetAllLifecyclesByProject(projects,
                channelDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions(),
                lifecycleDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions(),
                cancellationToken);

        /// <summary>
        /// Runs two queries however many projects are passed: one for all the projects' channels
        /// and one FindAsync for every distinct lifecycle id or name.
        /// </summary>
        static async Task<ILookup<ProjectId, Lifecycle>> GetAllLifecyclesByProject(
            Project[] projects,
            IReadOnlyDocumentStore<Channel, string> channels,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycles,
            CancellationToken cancellationToken)
        {
            var projectIds = projects.Select(p => p.Id.ToProjectId()).ToArray();
            var projectChannels = await channels.Query()
                .Where(c => projectIds.Contains(c.ProjectId))
                .ToListAsync(cancellationToken);
            var channelsByProject = projectChannels.ToLookup(c => c.ProjectId);

            // Each key pairs a project with one lifecycle id or name. Channels with a null
            // LifecycleId are skipped, and the project's own lifecycle is always appended, so
            // every project yields at least one key. For example, a project whose channels use L1,
            // null and L1, with project lifecycle L2, gives (P,L1), (P,L1), (P,L2) before
            // Distinct.
            var keys = projects
                .SelectMany(project => channelsByProject[project.Id.ToProjectId()]
                    .Select(c => c.LifecycleId)
                    .Where(l => l != null)
                    .Append(project.LifecycleId.ToLifecycleIdOrName())
                    .Select(l => new ProjectLifecycleKey(project.Id.ToProjectId(), l)))
                .Distinct()
                .ToArray();

            // A key names its lifecycle by id or by name, as FindAsync resolves it.
            var found = await lifecycles.FindAsync(keys.Select(k => k.LifecycleIdOrName).Distinct(), cancellationToken);
            // For each key only the first found lifecycle matching its id or name is kept, and a
            // key with no match adds nothing. The final Distinct removes a lifecycle that one
            // project reaches twice, for instance once by id and once by name, since both keys
            // pick the same found object.
            return keys
                .SelectMany(key => found
                    .Where(l => l.IsMatch(key.LifecycleIdOrName))
                    .Take(1)
                    .Select(l => (key.ProjectId, Lifecycle: l)))
                .Distinct()
                .ToLookup(x => x.ProjectId, x => x.Lifecycle);
        }
    }
}
