/*
 * Reads deployment-succeeded events across all spaces within an event AutoId window and tells the
 * lifecycle evaluator in each event's space that its deployment succeeded. Events are handled in
 * AutoId order. An event that is malformed or whose notification throws is logged without stopping
 * the rest of the batch.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Communications.Lifecycles;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class AutoDeployLifecycleProcessor : IProcessEvents
    {
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IOctopusRelationalStore store;
        readonly ILog log;
        readonly Nevermore.Mapping.DocumentMap<Deployment> deploymentMap;

        public AutoDeployLifecycleProcessor(
            ISpaceContextSwitcher spaceContextSwitcher,
            IOctopusRelationalStore store,
            ILog log,
            Nevermore.Mapping.DocumentMap<Deployment> deploymentMap)
        {
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.store = store;
            this.log = log;
            this.deploymentMap = deploymentMap;
        }

        /// <summary>
        /// The window excludes lastPassEventAutoId and includes upToEventAutoId, so 100 and 150
        /// cover events 101 through 150. A null start means there is no lower bound.
        /// </summary>
        public void ProcessEvents(long? lastPassEventAutoId, long upToEventAutoId)
        {
            var events = GetSuccessfulDeploymentEvents(lastPassEventAutoId, upToEventAutoId);

            if (events.None())
            {
                // No new success deploy releases events
                return;
            }

            log.Verbose("Processing automatic lifecycle promotions...");

            foreach (var @event in events)
            {
                // The deployment id comes from the event's related documents; null means the event
                // refers to no deployment.
                var deploymentId = @event.GetRelatedDocumentOrDefault(deploymentMap);
                if (deploymentId == null)
                {
                    log.Error($"Attempted to process event {@event.Id} expecting it to be a deployment, but did not find a related deployment id.");
                    // Skip this event so that later events in the batch are still processed.
                    continue;
                }

                // Try reaching out to all the things that are watching for a Successful Deployment.
                try
                {
                    // The evaluator is supplied within the event's own space context, so each
                    // notification runs against the space the event came from.
                    spaceContextSwitcher.PerformInSpaceContext(@event.SpaceId, (ILifecycleEvaluator lifecycleEvaluator) =>
                    {
                        lifecycleEvaluator.NotifyDeploymentSucceeded(deploymentId);
                    });
                }
                catch (Exception ex)
                {
                    // The exception is logged, with details only at verbose level, and the loop
                    // moves on, so this method never retries the failed event.
                    log.Error($"Encountered an error processing event {@event.Id}.");
                    log.Verbose(ex);
                }
            }
        }

        IReadOnlyList<Event> GetSuccessfulDeploymentEvents(long? lastPassEventAutoId, long upToEventAutoId)
        {
            // The query spans all space partitions with full permissions because events from every
            // space are processed together. The list is materialised before the transaction is
            // disposed.
            using var transaction = store.BeginTransaction(Nevermore.RetriableOperation.Delete | Nevermore.RetriableOperation.Select, "AutoDeployLifecycleProcessor.GetSuccessfulDeploymentEvents");
            var query = transaction.AsUserWithAllPermissions()
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                .Query<Event>()
                .Where("[Category] = @category")
                .Parameter("category", EventCategory.DeploymentSucceeded)
                .Where("[AutoId] <= @toAutoId")
                .Parameter("toAutoId", upToEventAutoId)
                .OrderBy("AutoId");
            // The lower bound is added only when a previous pass id is given.
            if (lastPassEventAutoId != null)
                query.Where("[AutoId] > @fromAutoId").Parameter("fromAutoId", lastPassEventAutoId.Value);

            return query.ToList();
        }
    }
}
