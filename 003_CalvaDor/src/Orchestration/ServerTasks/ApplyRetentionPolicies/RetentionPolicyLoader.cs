/*
 * Builds the lifecycle scopes used to apply retention policies by reading every project, channel
 * and lifecycle in full, then pairing each channel with its project and the lifecycle that governs
 * it. A channel whose project or lifecycle cannot be resolved is logged as a warning and dropped,
 * so the result holds at most one scope per channel, in channel order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    public class RetentionPolicyLoader : IRetentionPolicyLoader
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<LifecycleBase, string> lifecycleDocumentStore;
        private readonly ILogger logger;

        public RetentionPolicyLoader(IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<LifecycleBase, string> lifecycleDocumentStore,
            ILogger logger)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.logger = logger;
        }

        /// <summary>
        /// The three stores are read one after another, and the lookups are built first, so each
        /// channel is then resolved in memory without further queries.
        /// </summary>
        public async Task<IReadOnlyList<RetentionPolicyApplicator.LifecycleScope>> LoadRetentionPolicies(CancellationToken cancellationToken)
        {
            // Load all projects.
            var projects = await projectDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // ToDictionary throws if two projects have ids that differ only in case, so project
            // ids must be unique ignoring case.
            var projectsById = projects.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);

            // Load all channels.
            var channels = await channelDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);

            // Load all lifecycles.
            var lifecycles = await lifecycleDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Lifecycle ids follow the same uniqueness rule, but names go into a lookup because
            // lifecycles in different spaces may share a name.
            var lifecyclesById = lifecycles.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            // when a channel does not specify a lifecycle, it uses the project's lifecycle, which is the lifecycle.Name
            var lifecyclesByName = lifecycles.ToLookup(p => p.Name, StringComparer.OrdinalIgnoreCase);

            var scopes = channels
                .Select(channel =>
                {
                    // A missing project makes this lambda return null, and WhereNotNull below
                    // removes that entry.
                    if (!projectsById.TryGetValue(channel.ProjectId.Value, out var project))
                    {
                        logger.Warning("Cannot find project {ProjectId} for channel {ChannelId} to load retention policies",
                            channel.ProjectId,
                            channel.Id);
                        return null;
                    }

                    // The channel's own lifecycle takes priority. For example, a channel with no
                    // LifecycleId in a project whose LifecycleId is X is resolved through X.
                    var lifecycleId = channel.LifecycleId?.Value ?? project.LifecycleId;
                    // The fallback id is tried first as an id, then as a lifecycle name in the
                    // project's space, because a project's lifecycle may be stored as a name.
                    // Lookups ignore case on both keys.
                    if (!lifecyclesById.TryGetValue(lifecycleId, out var lifecycle)
                        && (lifecycle = lifecyclesByName[lifecycleId].FirstOrDefault(l => l.SpaceId == project.SpaceId)) == null)
                    {
                        // Indexing the lookup with an unknown name yields an empty sequence rather
                        // than throwing, so an unmatched id lands here.
                        logger.Warning("Cannot find lifecycle {LifecycleId} for channel {ChannelId} to load retention policies",
                            lifecycleId,
                            channel.Id);
                        return null;
                    }

                    return new RetentionPolicyApplicator.LifecycleScope(project, channel, lifecycle);
                })
                .WhereNotNull()
                .ToArray();

            // ToArray runs the projection once, before the method returns, and the array satisfies
            // IReadOnlyList.
            return scopes;
        }
    }
}
