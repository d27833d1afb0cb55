/*
 * Flags a deployment or runbook run whose manifest variable set holds a marker variable recording
 * unsupported script output actions. DetectAnomaly gets the variable set through
 * GetManifestVariableSet. That method picks the deployment or runbook-run path from the task kind,
 * reads that record's ManifestVariableSetId, and loads the matching VariableSet. A missing record,
 * a missing set id, a missing set or a missing marker variable all give NoAnomalyDetected. When
 * the marker is found, its value goes into the anomaly description.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection.Rules;

public class DetectUnsupportedServiceMessagesUsageAnomalyDetectorRule(
    IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
    IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
    IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore)
    : IDetectServerTaskExecutionAnomalyRule
{
    /// <summary>
    /// The exact variable name searched for in the manifest variable set. The match is by plain
    /// string equality.
    /// </summary>
    public static string UnsupportedScriptOutputActionVariableName =
        "Octopus.ExecutionsV1_UnsupportedFeature_UnsupportedScriptOutputAction";
    
    public string RuleName()
    {
        return "UnsupportedScriptOutputAction";
    }

    public async Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        var manifestVariableSet = await GetManifestVariableSet(serverTask, cancellationToken);
        if (manifestVariableSet == null)
        {
            return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
        }

        // If several variables share the name, only the first one found is reported.
        var unsupportedScriptOutputActionVariable = manifestVariableSet!.Variables.ToVariableCollection()
            .Where(v => v.Name == UnsupportedScriptOutputActionVariableName)
            .FirstOrDefault();

        if (unsupportedScriptOutputActionVariable == null)
        {
            return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
        }

        // The variable's value fills the {UnsupportedScriptOutputActions} placeholder. A null
        // value is sent as an empty string, so a marker with no value still counts as an anomaly.
        return ExecutionAnomalyDetectionRuleResult.AnomalyDetected(
        [
            ExecutionAnomalyDescription.Create(
                "Process wanted to executed unsupported ScriptOutputActions: {UnsupportedScriptOutputActions}",
                unsupportedScriptOutputActionVariable.Value ?? String.Empty)
        ]);
    }

    /// <summary>
    /// The deployment check comes first, so a task that matches it never reaches the runbook-run
    /// lookup. Any other task kind returns null.
    /// </summary>
    private async Task<VariableSet?> GetManifestVariableSet(ServerTask serverTask, CancellationToken cancellationToken)
    {
        if (serverTask.IsDeployment())
        {
            return await GetManifestVariableSetForDeployment(serverTask, cancellationToken);
        }

        if (serverTask.IsRunbookRun())
        {
            return await GetManifestVariableSetForRunbookRun(serverTask, cancellationToken);
        }

        return null;
    }

    /// <summary>
    /// Null-conditional access covers both a missing deployment and a deployment with no manifest
    /// set id, so the set id is never null when wrapped.
    /// </summary>
    private async Task<VariableSet?> GetManifestVariableSetForDeployment(ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        var task = await deploymentDocumentStore.GetOrNullAsync(serverTask.GetDeploymentId(), cancellationToken);
        if (task?.ManifestVariableSetId is null)
        {
            return null;
        }

        return await variableSetDocumentStore.GetOrNullAsync(
            new VariableSetDatabaseId(task.ManifestVariableSetId), cancellationToken);
    }

    /// <summary>
    /// Follows the same two-step lookup as the deployment path, reading the run by the id taken
    /// from the task.
    /// </summary>
    private async Task<VariableSet?> GetManifestVariableSetForRunbookRun(ServerTask serverTask,
        CancellationToken cancellationToken)
    {
        var runbookRun = await runbookRunDocumentStore.GetOrNullAsync(serverTask.GetRunbookRunId(), cancellationToken);
        if (runbookRun?.ManifestVariableSetId is null)
        {
            return null;
        }

        return await variableSetDocumentStore.GetOrNullAsync(
            new VariableSetDatabaseId(runbookRun.ManifestVariableSetId), cancellationToken);
    }
}
