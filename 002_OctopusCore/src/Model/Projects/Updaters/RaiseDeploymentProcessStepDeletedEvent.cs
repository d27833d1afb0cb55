/*
 * Publishes a step-deleted event for each action that disappeared when a deployment process
 * changed. The handler reads the original and current versions of the process from change tracking
 * and resolves all actions of each. An original action counts as deleted when no current action
 * matches its id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters
{
    class RaiseDeploymentProcessStepDeletedEvent : IHandleEvent<DeploymentProcessChangedEventV3>
    {
        private readonly IMediator mediator;
        private readonly IChangesProvider changesProvider;

        public RaiseDeploymentProcessStepDeletedEvent(IMediator mediator, IChangesProvider changesProvider)
        {
            this.mediator = mediator;
            this.changesProvider = changesProvider;
        }

        public async Task Handle(DeploymentProcessChangedEventV3 e, CancellationToken cancellationToken)
        {
            var changeEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);

            var originalProcess = changeEntry.GetOriginalValue();
            var updatedProcess = changeEntry.CurrentValue;

            var oldActions = originalProcess.GetAllResolvedActions().ToArray();
            var newActions = updatedProcess.GetAllResolvedActions().ToArray();

            // Deletion is judged by id alone, so a renamed action that keeps its id is not
            // reported.
            var deletedActions = oldActions.Where(a => !newActions.Any(na => na.IsMatch(a.Id.ToDeploymentActionIdOrName())));

            foreach (var deletedAction in deletedActions)
            {
                // Events are published one at a time, in the original process's action order, each
                // tagged with the updated process id.
                await mediator.Publish(new DeploymentProcessStepDeletedEventV3(updatedProcess.Id, deletedAction.Id), cancellationToken);
            }
        }
    }
}
