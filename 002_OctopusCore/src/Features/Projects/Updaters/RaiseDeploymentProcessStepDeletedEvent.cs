/*
 * Handles a deployment process change event by finding actions that existed before the change but
 * are gone after it. It publishes a step deleted event for each of them. Both the before and after
 * processes come from the change tracker's modified entry for the event's process id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters;

class RaiseDeploymentProcessStepDeletedEvent : IHandleEvent<DeploymentProcessChangedEventV3>
{
    readonly IMediator mediator;
    readonly IChangesProvider changesProvider;

    public RaiseDeploymentProcessStepDeletedEvent(IMediator mediator, IChangesProvider changesProvider)
    {
        this.mediator = mediator;
        this.changesProvider = changesProvider;
    }

    public async Task Handle(DeploymentProcessChangedEventV3 e, CancellationToken cancellationToken)
    {
        // look for removed deployment action steps
        var modifiedEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);

        var originalProcess = modifiedEntry.GetOriginalValue();
        var process = modifiedEntry.CurrentValue;

        // ToArray evaluates each list once, so the query below doesn't call GetAllResolvedActions
        // again for every old action.
        var oldActions = originalProcess.GetAllResolvedActions().ToArray();
        var newActions = process.GetAllResolvedActions().ToArray();

        // An old action counts as removed only when no new action matches its id, so a renamed
        // action with the same id is not a removal.
        var removedActions =
            from a in oldActions
            where !newActions.Any(na => na.IsMatch(a.Id.ToDeploymentActionIdOrName()))
            select a;

        // Events are published one at a time in the original action order, each awaited before the
        // next.
        foreach (var removedAction in removedActions)
        {
            await mediator.Publish(
                new DeploymentProcessStepDeletedEventV3(process.Id, removedAction.Id),
                cancellationToken);
        }
    }
}
