/*
 * Base class for planning services that work on an execution document with a key of type TKey. It
 * turns the document's stored state into the planning model's DeploymentState, or creates a new
 * one. It also loads the manifest variable set the document points to, which must exist.
 * Subclasses supply ExecutionTypeName, which is passed to the verification helper.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using DeploymentState = CalvaDor.ExecutionsV2.Model.Planning.DeploymentState;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;
#nullable disable

public abstract class ExecutionPlanService<TExecutionDocument, TKey> where TExecutionDocument : class, IExecution<TKey> where TKey : class
{
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    protected abstract string ExecutionTypeName { get; }

    protected ExecutionPlanService(
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore)
    {
        this.variableSetDocumentStore = variableSetDocumentStore;
    }

    /// <summary>
    /// A null StateObject yields a fresh, empty DeploymentState, so callers always get an object
    /// back.
    /// </summary>
    protected static DeploymentState LoadOrCreateDeploymentState(TExecutionDocument deployment)
    {
        if (deployment.StateObject is not null)
        {
            return MapFromDeploymentStateToExecutionsDeploymentState.Map(deployment.StateObject);    
        }

        return new DeploymentState();
    }

    /// <summary>
    /// A null ManifestVariableSetId throws InvalidOperationException before any lookup. A lookup
    /// that finds nothing yields null from GetOrNullAsync, and that result goes into
    /// VerifyAndUnfreeze together with ExecutionTypeName.
    /// </summary>
    protected async Task<VariableSet> LoadManifestVariables(
        TExecutionDocument deployment, IExecutionCancellation executionCancellation)
    {
        return ManifestVariablesHelper.VerifyAndUnfreeze(
            await variableSetDocumentStore.GetOrNullAsync(
                new VariableSetDatabaseId(deployment.ManifestVariableSetId ?? throw new InvalidOperationException("Manifest variable set expected")),
                executionCancellation.OperationCancellationToken), ExecutionTypeName);
    }
}
#nullable restore
