/*
 * Writes the results of execution planning back to storage. Persist loads the deployment or
 * runbook run, applies the new state and log context, and records the acquired package and Git
 * resource ids on the project's used packages. It then saves the execution and commits the
 * database context. Only after that commit does it replace the variables of the execution's
 * manifest variable set.
 */
using Octopus.Core.Features.Deployments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;
using Octopus.CoreUtilities.Extensions;
using IDeploymentState = Octopus.Core.Model.Projects.DeploymentState;
using IDeploymentStore = Octopus.Core.Model.Projects.IExecutionStore<Octopus.Core.Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>;


// ReSharper disable SuggestBaseTypeForParameter

namespace CalvaDor.Orchestration.ServerTasks.Deploy;
#nullable disable

/// <summary>
/// The two execution stores are chosen by ExecutionType when loading and by the runtime class of
/// the loaded document when saving.
/// </summary>
public class ExecutionPlanPersister : IExecutionPlanPersister
{
    readonly IOctopusDbContextProvider dbContextProvider;
    readonly IDeploymentStore deploymentStore;
    readonly IExecutionStore<RunbookRun, string> runbookRunStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;

    public ExecutionPlanPersister(
        IOctopusDbContextProvider dbContextProvider,
        IDeploymentStore deploymentStore,
        IExecutionStore<RunbookRun, string> runbookRunStore,
        IDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore)
    {
        this.dbContextProvider = dbContextProvider;
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.projectDocumentStore = projectDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
    }

    /// <summary>
    /// A null deploymentState or executionPlanLogContext leaves that part of the execution
    /// unchanged. The other inputs are always applied.
    /// </summary>
    public async Task Persist(
        ModellingExecutionId executionId,
        ExecutionType executionType,
        ProjectId projectId,
        IDeploymentState? deploymentState,
        HashSet<string> uniqueAcquiredPackageIds,
        HashSet<string> uniqueAcquiredGitResourceIds,
        ExecutionPlanLogContext? executionPlanLogContext,
        VariableCollection variableCollection,
        CancellationToken cancellationToken)
    {
        // The context is fetched before any store work so that the SaveChangesAsync call below
        // commits the project and execution changes made in between.
        var dbContext = await dbContextProvider.GetAsync(cancellationToken);
        var execution = await LoadExecutionDocument(executionId, executionType, cancellationToken);

        if (deploymentState is not null)
        {
            execution.UpdateState(deploymentState);
        }

        if (executionPlanLogContext is not null)
        {
            execution.UpdateExecutionPlanLogContext(executionPlanLogContext);
        }

        // Packages and Git resources are handled in two separate calls, and each non-empty call
        // loads the project again. If both sets hold new ids, the project is updated twice.
        await AddAcquiredArtifactsToProjectsUsedPackages(uniqueAcquiredPackageIds, projectId, cancellationToken);
        await AddAcquiredArtifactsToProjectsUsedPackages(uniqueAcquiredGitResourceIds, projectId, cancellationToken);
        await SaveExecutionDocument(execution, cancellationToken);

        // The manifest variable set is updated only after this commit, in a separate step.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Executions with a null, empty or whitespace ManifestVariableSetId skip the variable
        // replacement, so variableCollection is ignored for them.
        if (!string.IsNullOrWhiteSpace(execution.ManifestVariableSetId))
        {
            var manifestVariableSet = await variableSetDocumentStore.GetAsync(new VariableSetDatabaseId(execution.ManifestVariableSetId), cancellationToken);
            // Unfreeze is called before ReplaceAllVariables, so the set can be changed.
            manifestVariableSet.Unfreeze();
            manifestVariableSet.ReplaceAllVariables(variableCollection);
            await variableSetDocumentStore.Update(manifestVariableSet, cancellationToken);
        }
    }

    /// <summary>
    /// Deployment ids and runbook run ids are both derived from the same ModellingExecutionId. Any
    /// other ExecutionType throws ArgumentOutOfRangeException before anything is changed.
    /// </summary>
    async Task<IExecution> LoadExecutionDocument(ModellingExecutionId executionId, ExecutionType executionType, CancellationToken cancellationToken)
    {
        return executionType switch
        {
            ExecutionType.Deployment => await deploymentStore.Load(executionId.ToDeploymentId(), cancellationToken),
            ExecutionType.Runbook => await runbookRunStore.Load(executionId.ToRunbookRunId().Value, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(executionType), executionType, null)
        };
    }

    /// <summary>
    /// The store is picked by the document's class rather than by ExecutionType. A document that is
    /// neither a Deployment nor a RunbookRun is not saved, and no error is raised.
    /// </summary>
    async Task SaveExecutionDocument(IExecution execution, CancellationToken cancellationToken)
    {
        if (execution is Deployment deployment)
        {
            await deploymentStore.Save(deployment, cancellationToken);
        }

        if (execution is RunbookRun runbookRun)
        {
            await runbookRunStore.Save(runbookRun, cancellationToken);
        }
    }

    /// <summary>
    /// An empty set returns before the project is loaded. If every id is already in UsedPackages,
    /// the project is not updated. For example, acquiring {a, b} when UsedPackages holds {a, b, c}
    /// changes nothing, while acquiring {a, d} adds both ids.
    /// </summary>
    async Task AddAcquiredArtifactsToProjectsUsedPackages(HashSet<string> acquiredIds, ProjectId projectId, CancellationToken cancellationToken)
    {
        if (!acquiredIds.Any())
        {
            return;
        }

        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        if (acquiredIds.IsSubsetOf(project.UsedPackages))
        {
            // we already have these package ids
            return;
        }

        project.UsedPackages.AddRange(acquiredIds);

        await projectDocumentStore.Update(project, cancellationToken);
    }
}
#nullable restore
