/*
 * Publishes name-changed and package-changed events for deployment actions that survive a process
 * change. Both the original and the current process first go through the process template
 * expander, so actions produced by template usages are compared too. Each original action is
 * paired with the first current action that matches its id. Actions with no partner, whether
 * removed or newly added, raise nothing here.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters
{
    internal class RaiseDeploymentStepChangedEvents : IHandleEvent<DeploymentProcessChangedEventV3>
    {
        private readonly IMediator mediator;
        private readonly IChangesProvider changesProvider;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public RaiseDeploymentStepChangedEvents(
            IMediator mediator, 
            IChangesProvider changesProvider,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.mediator = mediator;
            this.changesProvider = changesProvider;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task Handle(DeploymentProcessChangedEventV3 e, CancellationToken cancellationToken)
        {
            var entry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);

            var originalProcess = entry.GetOriginalValue();
            var expandedFromDocument = await processTemplateStepExpander.TryExpand(originalProcess, cancellationToken);
            
            var process = entry.CurrentValue;
            var expandedProcess = await processTemplateStepExpander.TryExpand(process, cancellationToken);

            var oldActions = expandedFromDocument.GetAllResolvedActions().ToArray();
            var newActions = expandedProcess.GetAllResolvedActions().ToArray();
            
            foreach (var oldAction in oldActions)
            {
                // Pairing is by id, so a renamed action still finds its partner and can raise the
                // name event.
                var newAction = newActions.FirstOrDefault(a => a.IsMatch(oldAction.Id.ToDeploymentActionIdOrName()));
                
                if (newAction is null)
                    continue;

                // One action can raise both events, name first, and each publish is awaited before
                // the next comparison.
                if (!newAction.Name.Equals(oldAction.Name))
                {
                    // Sends both the old and the new action ids, with the project id taken from
                    // the current process.
                    await mediator.Publish(new DeploymentProcessStepActionNameChangedEventV3(process.Id, oldAction.Id, newAction.Id, process.GetProjectId()), cancellationToken);
                }

                // Package lists are compared with AreEquivalent, and this event carries no project
                // id.
                if (!newAction.Packages.AreEquivalent(oldAction.Packages))
                {
                    await mediator.Publish(new DeploymentProcessStepActionPackagesChangedEventV3(process.Id, oldAction.Id, newAction.Id), cancellationToken);
                }
            }
        }
    }
}
