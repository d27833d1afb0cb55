/*
 * Turns a target-created event into one analytics event per deployment target that the store
 * returns for the event's machine ids. Each analytics event carries the whole target, the user who
 * performed the action, and a single timestamp.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class DeploymentTargetCreatedAnalyticsEventsBuilder : IBuildAnalyticsEvents<DeploymentTargetsCreatedEvent, DeploymentTargetCreatedAnalyticsEvent>
{
    private readonly IDocumentStore<DeploymentTarget, string> deploymentTargetStore;
    private readonly IClock clock;

    public DeploymentTargetCreatedAnalyticsEventsBuilder(
        IDocumentStore<DeploymentTarget, string> deploymentTargetStore,
        IClock clock)
    {
        this.deploymentTargetStore = deploymentTargetStore;
        this.clock = clock;
    }
    
    public async Task<IReadOnlyList<DeploymentTargetCreatedAnalyticsEvent>> Build(DeploymentTargetsCreatedEvent source, CancellationToken cancellationToken)
    {
        // The number of events follows what the store returns for these ids, not the number of ids
        // in the source event.
        var deploymentTargets = await deploymentTargetStore.TryGetManyAsync(source.MachineIds, cancellationToken);
        // The time is read once, so every event from one call shares the same timestamp.
        var now = clock.GetUtcTime();

        return deploymentTargets.Select(t => new DeploymentTargetCreatedAnalyticsEvent(
                                            t,
                                            source.PerformedBy,
                                            now))
                                .ToArray();
    }
}
