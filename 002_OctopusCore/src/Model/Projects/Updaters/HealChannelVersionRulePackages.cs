/*
 * Keeps channel version rules pointing at a deployment action after that action is renamed in a
 * deployment process. Handle reads the process's original and current values from the change
 * tracker and expands process templates in both. It then picks the old action from the original
 * value and the new action from the current value, using the ids on the event. HealPackages loads
 * the project and stops for Git-persisted projects. For each of the project's channels it rewrites
 * rule package references that named the old action, then saves the channel.
 */
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.Projects.Updaters
{
    class HealChannelVersionRulePackages : IHandleEvent<DeploymentProcessStepActionNameChangedEventV3>
    {
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Channel, string> channelDocumentStore;
        readonly IChangesProvider changesProvider;
        readonly Octopus.Core.Features.ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander;

        public HealChannelVersionRulePackages(
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Channel, string> channelDocumentStore,
            IChangesProvider changesProvider,
            Octopus.Core.Features.ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.changesProvider = changesProvider;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task Handle(DeploymentProcessStepActionNameChangedEventV3 e, CancellationToken cancellationToken)
        {
            // Both snapshots come from the same modified entry, so the process must have been
            // changed in the current unit of work. The old action is looked up in the original
            // value and the new action in the current one.
            var processEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var fromDoc = processEntry.GetOriginalValue();
            var fromExpandedProcess = await processTemplateStepExpander.TryExpand(fromDoc, cancellationToken);

            var toDoc = processEntry.CurrentValue;
            var toExpandedProcess = await processTemplateStepExpander.TryExpand(toDoc, cancellationToken);

            // First throws when no action carries the event's id, so a missing action stops the
            // handler before any channel is touched.
            var fromAction = fromExpandedProcess.GetAllResolvedActions().First(a => a.Id == e.OldActionId);
            var toAction = toExpandedProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);

            await HealPackages(toAction, fromAction, e.ProjectId, cancellationToken);
        }

        async Task HealPackages(DeploymentAction newAction, DeploymentAction oldAction, CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                // We don't support Git based updates
                return;
            }

            var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), cancellationToken);
            foreach (var channel in channels)
            {
                var rulesWithPackages = channel.Rules.Where(rule => rule.DeploymentActionPackages.Any());
                foreach (var rule in rulesWithPackages)
                {
                    // References are matched against the old action's Name, not its Id. ToList
                    // fixes this set, so Except and Select below work on the same items before the
                    // rule's list is replaced.
                    var oldPackages = rule.DeploymentActionPackages.Where(p => p.DeploymentActionId.Value == oldAction.Name).ToList();
                    var updatedPackages = oldPackages.Select(newAction.ToNamedPackage);
                    var unchangedPackages = rule.DeploymentActionPackages.Except(oldPackages);

                    // Unaffected references keep their order and the renamed ones are appended
                    // after them. Distinct drops any that now equal another entry, for example
                    // when a rule already held a reference equal to a renamed one.
                    rule.DeploymentActionPackages = unchangedPackages.Concat(updatedPackages).Distinct().ToList();
                }

                // Every channel is written back, including channels where no rule matched.
                await channelDocumentStore.Update(channel, cancellationToken);
            }
        }
    }
}
