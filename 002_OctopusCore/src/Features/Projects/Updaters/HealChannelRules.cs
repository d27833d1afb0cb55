/*
 * Reacts to deployment process events by pruning channel version rules that point at packages an
 * action no longer has. Both handlers read the modified process entry to get its original and
 * current values. They look up the affected action, load the project and its channels, and stop
 * when the action's original form had no packages. The shared routine then removes rule entries
 * tied to the given action whose package reference is gone and drops rules left empty. Each
 * changed channel is saved and recorded with a modify event. Git-persisted projects are skipped.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters
{
    class HealChannelRules : IHandleEvent<DeploymentProcessStepDeletedEventV3>, IHandleEvent<DeploymentProcessStepActionPackagesChangedEventV3>
    {
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<Channel, string> channelDocumentStore;
        private readonly IEventStore eventStore;
        private readonly IChangesProvider changesProvider;
        public HealChannelRules(
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Channel,string> channelDocumentStore,
            IEventStore eventStore,
            IChangesProvider changesProvider)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.eventStore = eventStore;
            this.changesProvider = changesProvider;
        }

        public async Task Handle(DeploymentProcessStepDeletedEventV3 e, CancellationToken cancellationToken)
        {
            // The deleted action is looked up in the original value, since the event reports an
            // action taken out of the process.
            var changes = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var originalDeploymentProcess = changes.GetOriginalValue();
            var deploymentProcess = changes.CurrentValue;
                
            // First throws when no action with the deleted id exists in the original process.
            var deletedAction = originalDeploymentProcess.GetAllResolvedActions().First(a => a.Id == e.DeletedActionId);
            
            var project = await projectDocumentStore.GetAsync(deploymentProcess.GetProjectId().Value, cancellationToken);
            
            var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), QueryOptions.AsUserWithAllPermissions(null), cancellationToken);
            
            if (!deletedAction.Packages.Any())
                return;

            // The deleted action is passed as the match target; because it is absent from the
            // current process, every rule entry pointing at it resolves to no key and is removed.
            await RemoveChannelRulesReferencingRemovedPackages(deploymentProcess, project, project.SpaceId, channels, deletedAction, cancellationToken);
        }

        public async Task Handle(DeploymentProcessStepActionPackagesChangedEventV3 e, CancellationToken cancellationToken)
        {
            var changes = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var originalDeploymentProcess = changes.GetOriginalValue();
            var deploymentProcess = changes.CurrentValue;
                
            // The old action comes from the original value and the current one from the current
            // value, each by its own id from the event.
            var oldAction = originalDeploymentProcess.GetAllResolvedActions().First(a => a.Id == e.OldActionId);
            var currentAction = deploymentProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);
            
            var project = await projectDocumentStore.GetAsync(deploymentProcess.GetProjectId().Value, cancellationToken);
            
            var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), QueryOptions.AsUserWithAllPermissions(null), cancellationToken);
            
            if (!oldAction.Packages.Any())
                return;

            // Matching uses the current action, so a rule entry is kept when its package reference
            // still exists on that action and removed otherwise.
            await RemoveChannelRulesReferencingRemovedPackages(deploymentProcess, project, project.SpaceId, channels, currentAction, cancellationToken);
        }

        async Task RemoveChannelRulesReferencingRemovedPackages(IProcess process, Project project, CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, System.Collections.Generic.IEnumerable<Channel> channels, DeploymentAction currentAction, CancellationToken cancellationToken)
        {
            if (project.PersistenceSettings is GitPersistenceSettings)
            {
                // This isn't supported for git
                return;
            }
            
            // Maps each action of the updated process to the set of its package references; an
            // action with no packages gets no key because SelectMany yields nothing for it.
            var allActionPackageReferencesForTheUpdatedProcess = process.GetAllResolvedActions()
                .SelectMany(action => action.Packages, (action, packageReference) => new {action, packageReference})
                .GroupBy(a => a.action, a => a.packageReference)
                .ToDictionary(x => x.Key, x=> x.ToHashSet());

            foreach (var channel in channels)
            {
                var removeCount = 0;
                // Iterates a copy because rules are removed from channel.Rules inside the loop.
                foreach (var channelVersionRule in channel.Rules.ToArray())
                {
                    removeCount += channelVersionRule.DeploymentActionPackages.RemoveWhere(a =>
                    {
                        // Only entries for the action under concern are candidates; entries for
                        // every other action are kept.
                        if (currentAction.IsMatch(a.DeploymentActionId))
                        {
                            var deploymentAction = allActionPackageReferencesForTheUpdatedProcess.Keys.SingleOrDefault(k => k.IsMatch(a.DeploymentActionId));
                            // Example: an entry for action A with package P is removed when A now
                            // has only {Q}, kept when A has {P, Q}, and removed when A is gone;
                            // SingleOrDefault throws if more than one key matches.
                            return deploymentAction is null || !allActionPackageReferencesForTheUpdatedProcess[deploymentAction].Any(p => p.IsMatch(a.PackageReferenceId));
                        };
                        
                        // Does not match the particular action that we are concerned with so exit early
                        return false;
                    });

                    // No point saving a rule when it has no steps for the channel to use so remove the rule
                    if (channelVersionRule.DeploymentActionPackages.Count == 0)
                    {
                        channel.Rules.Remove(channelVersionRule);
                    }
                }
                
                // A channel is saved and audited only when at least one rule entry was removed
                // from it.
                if (removeCount <= 0)
                    continue;

                await channelDocumentStore.Update(channel, cancellationToken);
                // The modify event is written after the channel update has completed.
                channel.BuildModifyEvent(spaceId, project).WriteToEventStore(eventStore);
            }
        }
    }
}
