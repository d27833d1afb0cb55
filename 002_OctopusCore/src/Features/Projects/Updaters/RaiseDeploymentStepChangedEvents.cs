/*
 * Handles a deployment process change event by comparing each action before and after the change.
 * It publishes an event for each renamed action and for each action whose packages changed. Both
 * versions of the process go through the process template expander first, so actions that come
 * from template usages are compared as well. Old and new actions are paired by id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters;

class RaiseDeploymentStepChangedEvents : IHandleEvent<DeploymentProcessChangedEventV3>
{
    readonly IMediator mediator;
    readonly IChangesProvider changesProvider;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;

    public RaiseDeploymentStepChangedEvents(IMediator mediator, IChangesProvider changesProvider, IProcessTemplateStepExpander processTemplateStepExpander)
    {
        this.mediator = mediator;
        this.changesProvider = changesProvider;
        this.processTemplateStepExpander = processTemplateStepExpander;
    }

    public async Task Handle(DeploymentProcessChangedEventV3 e, CancellationToken cancellationToken)
    {
        // look for renamed actions
        var modifiedEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);

        var originalProcessBeforeExpansion = modifiedEntry.GetOriginalValue();
        // The original value is expanded the same way as the current one, so that template-derived
        // actions appear on both sides of the comparison.
        var expandedFromDocument = await processTemplateStepExpander.TryExpand(originalProcessBeforeExpansion, cancellationToken);

        var process = modifiedEntry.CurrentValue;
        var newProcess = await processTemplateStepExpander.TryExpand(process, cancellationToken);

        var oldActions = expandedFromDocument.GetAllResolvedActions().ToArray();
        var newActions = newProcess.GetAllResolvedActions().ToArray();

        foreach (var oldAction in oldActions)
        {
            var newAction =
                newActions.FirstOrDefault(a => a.IsMatch(oldAction.Id.ToDeploymentActionIdOrName()));
            // An old action with no match in the new process is skipped, because only actions
            // present on both sides are checked here.
            if (newAction == null)
                continue;

            // string.Equals is ordinal and case-sensitive, so renaming "Deploy" to "deploy"
            // publishes a name changed event.
            if (!newAction.Name.Equals(oldAction.Name))
            {
                await mediator.Publish(
                    new DeploymentProcessStepActionNameChangedEventV3(process.Id, oldAction.Id, newAction.Id, process.GetProjectId()),
                    cancellationToken);
            }

            // One action can raise both events, the name event first and then the packages event.
            if (!newAction.Packages.AreEquivalent(oldAction.Packages))
            {
                await mediator.Publish(
                    new DeploymentProcessStepActionPackagesChangedEventV3(process.Id, oldAction.Id, newAction.Id),
                    cancellationToken);
            }
        }
    }
}
