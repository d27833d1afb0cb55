/*
 * Removes channel version-rule entries that point at packages of a deployment action that was
 * deleted or whose packages changed, so channels stop referring to package references that no
 * longer exist. Each handler reads the process's original and current values from the change
 * tracker, finds the affected action, loads the project and all of its channels, then passes the
 * current process and that action to the shared removal method. The removal is skipped for
 * Git-persisted projects, and only channels that actually lost entries are saved and get a modify
 * event written.
 */
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.Updaters;

class HealChannelRules : IHandleEvent<DeploymentProcessStepDeletedEventV3>
{
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<Channel, string> channelDocumentStore;
    readonly IEventStore eventStore;
    readonly IChangesProvider changesProvider;

    public HealChannelRules(IDocumentStore<Project, string> projectDocumentStore, IDocumentStore<Channel, string> channelDocumentStore, IEventStore eventStore, IChangesProvider changesProvider)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.eventStore = eventStore;
        this.changesProvider = changesProvider;
    }

    public async Task Handle(DeploymentProcessStepDeletedEventV3 e, CancellationToken cancellationToken)
    {
        var processChangesEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
        var oldProcess = processChangesEntry.GetOriginalValue();
        var process = processChangesEntry.CurrentValue;
            
        // The action is looked up in the original process because it no longer exists in the
        // current one; First throws if the event's action id is absent.
        var deletedAction = oldProcess.GetAllResolvedActions().First(a => a.Id == e.DeletedActionId);
            
        var project = await projectDocumentStore.GetAsync(process.GetProjectId().Value, cancellationToken);
        var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), QueryOptions.AsUserWithAllPermissions(), cancellationToken);
            
        // Project and channels are already loaded at this point. Passing the deleted action means
        // no action in the current process matches it, so every rule entry for it is removed.
        if (!deletedAction.Packages.Any()) return;
        await RemoveChannelRulesReferencingRemovedPackages(process, project, project.SpaceId, channels, deletedAction, cancellationToken);

    }

    public async Task Handle(DeploymentProcessStepActionPackagesChangedEventV3 e, CancellationToken cancellationToken)
    {
        var processChangesEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
        var oldProcess = processChangesEntry.GetOriginalValue();
        var process = processChangesEntry.CurrentValue;

        // The old action is only used for the empty-packages check; the new action drives the
        // removal, so entries are dropped when their package reference is missing from it.
        var oldAction = oldProcess.GetAllResolvedActions().First(a => a.Id == e.OldActionId);
        var newAction = process.GetAllResolvedActions().First(a => a.Id == e.NewActionId);

        var project = await projectDocumentStore.GetAsync(process.GetProjectId().Value, cancellationToken);
        var channels = await channelDocumentStore.GetForProjectAsync(project.Id.ToProjectId(), QueryOptions.AsUserWithAllPermissions(), cancellationToken);

        if (!oldAction.Packages.Any()) return;
        await RemoveChannelRulesReferencingRemovedPackages(process, project, project.SpaceId, channels, newAction, cancellationToken);
    }

    async Task RemoveChannelRulesReferencingRemovedPackages(IProcess process, Project project, SpaceId spaceId, IEnumerable<Channel> channels, DeploymentAction currentAction, CancellationToken cancellationToken)
    {
        if (project.PersistenceSettings is GitPersistenceSettings) return;
            
        // Maps each action in the updated process to the set of its package references; actions
        // without packages get no key.
        var allActionPackageReferencesForTheUpdatedProcess = process.GetAllResolvedActions()
            .SelectMany(action => action.Packages, (action, packageReference) => new { action, packageReference })
            .GroupBy(a => a.action, a => a.packageReference)
            .ToDictionary(x => x.Key, x => x.ToHashSet());
            
        foreach (var channel in channels)
        {
            var removedCount = 0;
            // Iterates over a copy because rules may be removed from channel.Rules inside the
            // loop.
            foreach (var rule in channel.Rules.ToArray())
            {
                removedCount = removedCount + rule.DeploymentActionPackages.RemoveWhere(a =>
                    {
                        // Only entries for the given action are touched. For example, a rule
                        // holding (A1,P1) and (A1,P2), where A1 now has only P1, loses just
                        // (A1,P2) and counts 1.
                        if (!currentAction.IsMatch(a.DeploymentActionId)) return false;
                        // SingleOrDefault throws if more than one action matches the id.
                        var actionInProcess = allActionPackageReferencesForTheUpdatedProcess.Keys.SingleOrDefault(k => k.IsMatch(a.DeploymentActionId));
                        return actionInProcess == null || !allActionPackageReferencesForTheUpdatedProcess[actionInProcess].Any(p => p.IsMatch(a.PackageReferenceId));
                    }
                );

                // A rule left with no entries is removed from the channel entirely.
                if (rule.DeploymentActionPackages.Count == 0)
                    channel.Rules.Remove(rule);
            }

            if (removedCount > 0)
            {
                await channelDocumentStore.Update(channel, cancellationToken);
                channel.BuildModifyEvent(spaceId, project).WriteToEventStore(eventStore);
            }
        }
    }

        
}
