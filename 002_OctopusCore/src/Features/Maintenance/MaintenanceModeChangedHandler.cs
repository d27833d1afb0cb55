/*
 * Reacts to maintenance mode change events by passing the new flag to the tracker. The tracker
 * then updates its in-memory value for this process, so later reads see the change without going
 * back to the store.
 */
using Octopus.Core.Features.Maintenance.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Maintenance;

public class MaintenanceModeChangedHandler : IEventuallyHandleEventOnEveryNode<MaintenanceModeChangedEvent>
{
    private readonly IMaintenanceModeTracker maintenanceModeTracker;

    public MaintenanceModeChangedHandler(IMaintenanceModeTracker maintenanceModeTracker)
    {
        this.maintenanceModeTracker = maintenanceModeTracker;
    }

    public async Task Handle(MaintenanceModeChangedEvent e, CancellationToken cancellationToken)
    {
        // The tracker ignores a value equal to the one it already holds, so repeated events are
        // harmless.
        await maintenanceModeTracker.ChangeValue(e.IsInMaintenanceMode, cancellationToken);
    }
}
