/*
 * Removes from a process's actions any reference to a worker pool, environment or channel that can
 * no longer be found. AutoHealProcess runs three passes, and each one gathers the references from
 * every action, returns early if there are none, looks them up with all permissions and takes the
 * unresolved ones out of the actions. The process is changed in place and is not saved here.
 * Lookups block through AsSync and pass CancellationToken.None, so they cannot be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentEnvironments;
using Octopus.Core.Features.WorkerPools;
using Octopus.Core.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Serilog;
using ReferenceCollectionExtensionMethods = Octopus.Core.Extensions.ReferenceCollectionExtensionMethods;

namespace Octopus.Core.Model.Projects;

public partial class ProcessAutoHealer
{
    private readonly ILogger logger;
    private readonly IDocumentStore<WorkerPool, string> workerPoolDocumentStore;
    private readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
    private readonly IDocumentStore<Channel, string> channelDocumentStore;

    public ProcessAutoHealer(ILogger logger, 
        IDocumentStore<WorkerPool, string> workerPoolDocumentStore,
        IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
        IDocumentStore<Channel, string> channelDocumentStore)
    {
        this.logger = logger;
        this.workerPoolDocumentStore = workerPoolDocumentStore;
        this.environmentDocumentStore = environmentDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
    }

    public void AutoHealProcess(IProcess process)
    {
        AutoHealRemoveAnyNonExistentWorkerPools(process);
        AutoHealAnyNonExistentEnvironments(process);
        AutoHealAnyNonExistentChannels(process);
    }

    void AutoHealRemoveAnyNonExistentWorkerPools(IHaveSteps process) 
    {
        // Only actions with a worker pool set contribute a reference.
        var allReferences = process.AllActions
            .Select(action => action.WorkerPoolIdOrName)
            .WhereNotNull()
            .ToReferenceCollection();

        if (!allReferences.Any()) return;

        // Looked up with all permissions so a pool the current user cannot see is not taken as
        // missing.
        var allReferencedPool = workerPoolDocumentStore.AsUserWithAllPermissions().FindAsync(allReferences, CancellationToken.None).AsSync();

        var missing = allReferences
            .Except(allReferencedPool)
            .ToArray();

        // E.g. actions using pools A and B with only A found: every action on B has its pool
        // cleared to null and a verbose log line is written.
        process
            .AllActions
            .Where(action => action.WorkerPoolIdOrName != null)
            .Where(action => missing.Contains(action.WorkerPoolIdOrName))
            .Do(action => { logger.Verbose("Removing worker pool {WorkerPoolIdOrName} from deployment action {ActionName} as it could not be resolved", action.WorkerPoolIdOrName, action.Name); })
            .Do(action => { action.WorkerPoolIdOrName = null; })
            .Done();
    }

    void AutoHealAnyNonExistentEnvironments(IHaveSteps process)
    {
        // Gathers included and excluded environments plus environment references held in action
        // properties, so all three places are healed.
        var allReferences = process.AllActions
            .SelectMany(a => a.Environments.Concat(a.ExcludedEnvironments)
                .Concat(DeploymentActionExtensionMethods.GetEnvironmentReferencesFromActionProperties(a)))
            .WhereNotNull()
            .ToReferenceCollection();

        if (!allReferences.Any())
            return;

        var allReferencedEnvironments = this.environmentDocumentStore.AsUserWithAllPermissions().FindAsync(allReferences, CancellationToken.None).AsSync();
        var deletedEnvironmentReferences = allReferences.Except(allReferencedEnvironments);

        if (deletedEnvironmentReferences.None())
            return;

        // Each unresolved environment is removed from every action's included and excluded sets
        // and from its properties.
        process
            .AllActions
            .Do(action => action.Environments.ExceptWith(deletedEnvironmentReferences))
            .Do(action => action.ExcludedEnvironments.ExceptWith(deletedEnvironmentReferences))
            .Do(action => action.RemoveStaleEnvironmentReferencesFromActionProperties(deletedEnvironmentReferences))
            .Done();
    }

    void AutoHealAnyNonExistentChannels(IHaveSteps process)
    {
        // Channel references are not filtered for null here, unlike the other two passes.
        var allReferences = process.AllActions
            .SelectMany(a => a.Channels)
            .ToReferenceCollection();

        if (!allReferences.Any())
            return;

        var existingChannels = GetChannelsByReferences(allReferences);
        // A reference counts as existing if any channel matches it by id or name, e.g. reference
        // "Default" is kept when a channel is named "Default".
        var deletedChannelIdsOrNames = allReferences
            .Where(idOrName => existingChannels.None(c => c.IsMatch(idOrName)))
            .ToArray();

        if (deletedChannelIdsOrNames.None()) 
            return;

        process
            .AllActions
            .Do(a => a.Channels.RemoveWhere(c => deletedChannelIdsOrNames.Contains(c)))
            .Done();
    }

    /// <summary>
    /// The channels whose id or name is among the references, looked up with all permissions like
    /// the worker pool and environment passes, so a channel hidden from the current user is not
    /// taken as deleted.
    /// </summary>
    IReadOnlyCollection<Channel> GetChannelsByReferences(ReferenceCollection<ChannelIdOrName> references)
    {
        // Each value is checked against both channel Id and Name, since a reference may hold
        // either.
        var idsOrNames = references.Select(reference => reference.Value).ToArray();
        return channelDocumentStore.AsUserWithAllPermissions()
            .Query()
            .Where(channel => idsOrNames.Contains(channel.Id) || idsOrNames.Contains(channel.Name))
            .ToArray();
    }
}
