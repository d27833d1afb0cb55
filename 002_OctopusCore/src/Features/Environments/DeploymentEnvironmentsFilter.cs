/*
 * Narrows static deployment environments to those allowed by a channel's or a project's
 * lifecycles. FilterByChannelIdOrProjectId first loads either the listed environments or all of
 * them. It then collects the channels to consider: the one channel when a channel ID is given,
 * otherwise every channel of the project. When neither ID is given, it returns the loaded
 * environments unfiltered. The lifecycle of each channel comes from the lifecycle service and is
 * deduplicated by ID, and FilterByLifecycleIds keeps the environments that any of those lifecycles
 * allows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentEnvironments;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Environments
{
    public class DeploymentEnvironmentsFilter : IDeploymentEnvironmentsFilter
    {
        private readonly IReadOnlyDocumentStore<Channel, string> channelStore;
        private readonly ILifecycleService channelLifecycleService;
        private readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

        /// <summary>
        /// Treats lifecycles as equal by ID alone, ignoring case, so the HashSet keeps one entry
        /// per lifecycle ID even when channels that share a lifecycle produce separate instances.
        /// </summary>
        private class LifecycleIdEqualityComparer : IEqualityComparer<Lifecycle>
        {
            public bool Equals(Lifecycle x, Lifecycle y)
            {
                // Two nulls count as equal; a null and a non-null never do.
                if (x == null || y == null)
                {
                    return x == null && y == null;
                }

                return x.Id.Equals(y.Id, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(Lifecycle obj)
            {
                // Hashes with the same case-insensitive comparer that Equals uses, so IDs that
                // differ only in case land in the same bucket and compare equal.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Id);
            }

            public static LifecycleIdEqualityComparer Instance { get; } = new();
        }

        public DeploymentEnvironmentsFilter(IReadOnlyDocumentStore<Channel, string> channelStore,
            ILifecycleService channelLifecycleService,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        {
            this.channelStore = channelStore;
            this.channelLifecycleService = channelLifecycleService;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        public async Task<IEnumerable<StaticDeploymentEnvironment>> FilterByChannelIdOrProjectId(string[]? environmentIds, ProjectId? projectId, ChannelId? channelId, CancellationToken cancellationToken)
        {
            // A null or empty ID array means no restriction, so every environment is read through
            // the full-table cache; otherwise TryGetManyAsync fetches only the listed IDs.
            var environments = environmentIds != null && environmentIds.Any()
                ? await deploymentEnvironmentDocumentStore.TryGetManyAsync(environmentIds, cancellationToken)
                : await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);

            bool filteringByChannelId = channelId != null;
            bool filteringByProjectId = projectId != null;
            
            var channels = new List<Channel>();
            if (filteringByChannelId)
            {
                var channel = await channelStore.GetOrNullAsync(channelId!.Value, cancellationToken);
                // When a channel ID and a project ID are both given and the channel belongs to a
                // different project, the result is an empty list rather than an error.
                if (channel != null && filteringByProjectId && projectId != channel.ProjectId)
                    return new List<StaticDeploymentEnvironment>();
                channels.Add(channel!);
            }
            else if (filteringByProjectId)
            {
                // With only a project ID, all of its channels are considered; a project that has
                // no channels gives an empty result.
                channels.AddRange(await channelStore.GetForProjectAsync(projectId, cancellationToken));
                if (channels.None())
                    return new List<StaticDeploymentEnvironment>();
            }
            else
            {
                // With neither ID given, the loaded environments are returned as they are, with no
                // lifecycle filtering.
                return environments;
            }
            
            // We need to find the set of environments that are allowed by any of the chosen channels
            var lifecycles = new HashSet<Lifecycle>(LifecycleIdEqualityComparer.Instance);
            foreach (var channel in channels)
            {
                var channelLifecycle = await channelLifecycleService.GetLifecycle(channel, cancellationToken);
                lifecycles.Add(channelLifecycle);
            }

            // For example, channels A and B on lifecycle L1 and channel C on L2 give a set of two
            // lifecycles, and an environment is kept if L1 or L2 allows it.
            return FilterByLifecycleIds(environments, lifecycles);
        }

        static IEnumerable<StaticDeploymentEnvironment> FilterByLifecycleIds(IReadOnlyCollection<StaticDeploymentEnvironment> environments, IReadOnlyCollection<Lifecycle> lifecycles)
        {
            // An empty lifecycle collection allows nothing, so the result is empty rather than
            // unfiltered.
            if (lifecycles.None())
            {
                return new List<StaticDeploymentEnvironment>();
            }

            // This SelectMany is deferred, so GetAllowedEnvironments runs again for every
            // lifecycle each time the Where below tests an environment.
            var allowedEnvironments = lifecycles
                .SelectMany(l => l.GetAllowedEnvironments(environments));
            
            // Environments keep the order in which they were loaded; each Id is converted to a
            // DeploymentEnvironmentId so it can be compared with the allowed set.
            return environments
                .Where(x => allowedEnvironments.Contains(x.Id.ToDeploymentEnvironmentId()))
                .ToList();
        }
    }
}
