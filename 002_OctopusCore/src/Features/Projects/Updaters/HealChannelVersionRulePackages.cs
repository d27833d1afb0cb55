/*
 * When a deployment process action is renamed, rewrites the channel version rules of a project
 * stored in the database so their package entries point at the action's new name. Handle reads the
 * original and current process from the change tracker and expands process templates in both, so
 * child actions of templates can be found. It finds the old action by the event's old id and the
 * new action by its new id. HealPackages then loads the project, stops for Git-persisted projects,
 * and walks every rule of every channel, replacing entries keyed by the old action name before
 * saving each channel.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters
{
    class HealChannelVersionRulePackages : IHandleEvent<DeploymentProcessStepActionNameChangedEventV3>
    {
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Channel, string> channelDocumentStore;
        readonly IChangesProvider changesProvider;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public HealChannelVersionRulePackages(IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Channel, string> channelDocumentStore,
            IChangesProvider changesProvider,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.changesProvider = changesProvider;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task Handle(DeploymentProcessStepActionNameChangedEventV3 e, CancellationToken cancellationToken)
        {
            // The original and current values both come from this one tracked entry, so the old
            // action's name is read from the document as it was before the change.
            var processEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var oldProcess = processEntry.GetOriginalValue();
            var expandedOldProcess = await processTemplateStepExpander.TryExpand(oldProcess, cancellationToken);

            var newProcess = processEntry.CurrentValue;
            var expandedNewProcess = await processTemplateStepExpander.TryExpand(newProcess, cancellationToken);

            // First throws if either id is absent from its expanded process, so the handler fails
            // instead of quietly healing nothing.
            var currentAction = expandedOldProcess.GetAllResolvedActions().First(a => a.Id == e.OldActionId);
            var newAction = expandedNewProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);
            
            await HealPackages(
                newAction,
                currentAction,
                e.ProjectId,
                cancellationToken);
        }

        async Task HealPackages(DeploymentAction newAction, DeploymentAction oldAction, CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            // Git-persisted projects are left untouched, and no channel is read or written for
            // them.
            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                return;
            }

            var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), cancellationToken);
            foreach (var channel in channels)
            {
                // Matching compares each entry's action id value with the old action's Name, not
                // its Id. For example, if "Deploy web" is renamed to "Deploy site", only entries
                // holding "Deploy web" are rebuilt, and all other entries are kept as they are.
                foreach (var rule in channel.Rules.Where(rule => rule.DeploymentActionPackages.Any()))
                {
                    // The rule references the package by the old action name, so pull those out
                    var packagesToRepackage = rule.DeploymentActionPackages
                        .Where(p => p.DeploymentActionId.Value == oldAction.Name).ToList();

                    // Swap the action name for the new one
                    var repackagedPackages = packagesToRepackage.Select(newAction.ToNamedPackage);
                    // Take out the old rule packages from the rule
                    var nonApplyOldPackages = rule.DeploymentActionPackages.Except(packagesToRepackage);
                    // Add the changed ones back to the rule
                    rule.DeploymentActionPackages = nonApplyOldPackages.Concat(repackagedPackages).Distinct().ToList();
                }

                // Each channel is written back even when none of its rules changed.
                await channelDocumentStore.Update(channel, cancellationToken);
            }
        }
    }
}
