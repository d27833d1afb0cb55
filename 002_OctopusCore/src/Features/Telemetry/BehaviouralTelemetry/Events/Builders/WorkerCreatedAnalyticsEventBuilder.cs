/*
 * Turns a machine-created notification into a worker analytics event when the created machine is
 * found in the worker store. Build looks up the machine id, converted to a string, and returns one
 * event wrapping the worker with the current UTC time. When no worker has that id, it returns an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class WorkerCreatedAnalyticsEventBuilder : IBuildAnalyticsEvents<MachineCreatedEventV2, WorkerCreatedAnalyticsEvent>
    {
        private readonly IDocumentStore<Worker, string> workerStore;
        private readonly IClock clock;

        public WorkerCreatedAnalyticsEventBuilder(
            IDocumentStore<Worker, string> workerStore,
            IClock clock)
        {
            this.workerStore = workerStore;
            this.clock = clock;
        }

        public async Task<IReadOnlyList<WorkerCreatedAnalyticsEvent>> Build(MachineCreatedEventV2 source, CancellationToken cancellationToken)
        {
            // The worker store is keyed by string, so the machine id is converted with ToString
            // before the lookup.
            var worker = await workerStore.GetOrNullAsync(source.MachineId.ToString(), cancellationToken);
            if (worker != null) return new[] { new WorkerCreatedAnalyticsEvent(worker, clock.GetUtcTime()) };

            return Array.Empty<WorkerCreatedAnalyticsEvent>();
        }
    }
}
