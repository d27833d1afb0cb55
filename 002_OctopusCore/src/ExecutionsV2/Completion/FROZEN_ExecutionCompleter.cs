/*
 * Completes an execution through two entry points. RaiseEvents hands the timestamp, the execution
 * and a task log to whichever subclass hook, success or failure, matches the outcome. Cleanup
 * loads the execution and clears its state, collects deployed machine ids from the manifest
 * variable set, and persists the execution and the database context. It then freezes the manifest
 * and calls the subclass auto-deploy cleanup as the last step. The three stores are injected once
 * and used throughout Cleanup.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Variables;
using Octopus.Variables.Special;
using NodaTime;
using Octostache;
using CalvaDor.MessageContracts;

namespace Octopus.Core.ExecutionsV2.Completion;

public abstract class FROZEN_ExecutionCompleter<TExecutionDocument, TKey>
    where TExecutionDocument : class, IExecution<TKey>
    where TKey : class
{
    /// <summary>
    /// Source of the manifest variable set and of the query executor that freezes it at the end of
    /// Cleanup.
    /// </summary>
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IExecutionStore<TExecutionDocument, TKey> executionStore;
    /// <summary>
    /// Its context's SaveChangesAsync runs right after the execution store save, ahead of the
    /// freeze.
    /// </summary>
    readonly IOctopusDbContextProvider dbContextProvider;

    protected abstract Task RaiseSucceededEvent(Instant timestamp, TExecutionDocument deployment, ITaskLog taskLog,
        CancellationToken cancellationToken);

    protected abstract Task RaiseFailedEvent(Instant timestamp, TExecutionDocument deployment, ITaskLog taskLog,
        CancellationToken cancellationToken);

    protected abstract Task CleanupAutoDeploy(TExecutionDocument deployment, CancellationToken cancellationToken);

    protected FROZEN_ExecutionCompleter(IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore, IExecutionStore<TExecutionDocument, TKey> executionStore, IOctopusDbContextProvider dbContextProvider)
    {
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.executionStore = executionStore;
        this.dbContextProvider = dbContextProvider;
    }

    /// <summary>
    /// failureEncountered selects the failure hook when true and the success hook otherwise; the
    /// task log goes to whichever hook runs.
    /// </summary>
    public async Task RaiseEvents(Instant timestamp, TExecutionDocument execution, bool failureEncountered, VariableCollection variableCollection, ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        if (failureEncountered)
        {
            await RaiseFailedEvent(timestamp, execution, taskLog, cancellationToken);
        }
        else
        {
            await RaiseSucceededEvent(timestamp, execution, taskLog, cancellationToken);
        }
    }

    public async Task Cleanup(TKey executionId, CancellationToken cancellationToken)
    {
        var execution = await executionStore.Load(executionId, cancellationToken);

        execution.ClearState();

        //for efficiency we only clear the changes from a deployment.
        if (execution is Deployment deployment && !EnvironmentVariables.TryGetOrDefault("OCTOPUS_RETAIN_DEPLOYMENT_CHANGES", true))
        {
            // Reached only for a Deployment when OCTOPUS_RETAIN_DEPLOYMENT_CHANGES evaluates to
            // false. If the variable is missing the default is true, so the changes stay.
            deployment.Changes?.Clear();
        }

        // A missing manifest variable set id throws InvalidOperationException here, so nothing is
        // saved for that execution.
        var variableSetId = new VariableSetDatabaseId(execution.ManifestVariableSetId ?? throw new InvalidOperationException("Manifest variable set expected"));
        var manifest = await variableSetDocumentStore.GetAsync(variableSetId, cancellationToken);
        var deployedToMachineIds = GetDeployedToMachineIds(manifest.Variables.ToDictionary());
        execution.DeployedToMachineIds.AddRangeUnique(deployedToMachineIds);

        await executionStore.Save(execution, cancellationToken);
        var dbContext = await dbContextProvider.GetAsync(cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);

        var queryExecutor = await variableSetDocumentStore.GetQueryExecutorAsync(cancellationToken);

        //freeze the variable set because we shouldn't be updating it any more at this point.
        var updatedManifest = await queryExecutor.LoadRequiredAsync<VariableSet, VariableSetIdentifier>(manifest.Id, cancellationToken);
        // Freezing acts on the copy freshly loaded by Id through the query executor, and that copy
        // is the one handed to Update.
        updatedManifest.Freeze();
        queryExecutor.Update(updatedManifest);

        //now that we have saved the deployment document (where the autoretentioner checks that)
        //and applied all transformations to it (setting the ManifestVariableSetId
        //we can remove unused variable sets that we no longer need or that can be cleaned up
        await CleanupAutoDeploy(execution, cancellationToken);
    }

    /// <summary>
    /// Collects Deployment.Machines, keeps only those also in Deployment.SpecificMachines when that
    /// list has entries, then drops excluded and automatically excluded ids. Worked case: Machines
    /// {M1,M2,M3}, SpecificMachines {M2,M3}, AutomaticallyExcludedMachines {M2} returns [M3].
    /// </summary>
    static List<string> GetDeployedToMachineIds(VariableDictionary variableDictionary)
    {
        var deployedMachinedIds = new ReferenceCollection();
        deployedMachinedIds.AddRange(variableDictionary.GetStrings(SpecialVariables.Deployment.Machines));
        var specificMachineIds = variableDictionary.GetStrings(SpecialVariables.Deployment.SpecificMachines);
        // With no specific machines the full machine list is kept, since an intersection with
        // nothing would leave nothing.
        if (specificMachineIds.Any())
        {
            //in the case of redeploy, this should be a subset of Octopus.Deployment.Machines since Octopus.Deployment.Machines includes all machines in some cases
            deployedMachinedIds.IntersectWith(specificMachineIds);
        }
        
        var noLongerDeployedMachineIds = new ReferenceCollection();
        noLongerDeployedMachineIds.AddRange(variableDictionary.GetStrings(SpecialVariables.Deployment.ExcludedMachines));
        noLongerDeployedMachineIds.AddRange(variableDictionary.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines));

        return deployedMachinedIds.Except(noLongerDeployedMachineIds).ToList();
    }
}
