/*
 * Flags a finished server task as anomalous when both it and the most recent earlier completed run
 * ended on the V2Resilient pipeline in a state other than Success. That earlier run must share the
 * task's name, project and runbook. The detector loads up to 100 recent completed runs per
 * pipeline, computes each pipeline's failure percentage, logs those rates with the decision, and
 * returns either a no-anomaly result or a description that repeats the figures. The failure rates
 * only feed the log and the description and never change the outcome.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility.AnomalyDetection.Rules;

public class ServerTaskExecutionErrorRateAnomalyDetector : IDetectServerTaskExecutionAnomalyRule
{
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly ILogger logger;

    public ServerTaskExecutionErrorRateAnomalyDetector(IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore, ILogger logger)
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.logger = logger;
    }

    public string RuleName() => "TaskErrorRateIncreasedComparedToPreviousRuns";

    public async Task<ExecutionAnomalyDetectionRuleResult> DetectAnomaly(ServerTask serverTask, CancellationToken cancellationToken)
    {
        // Without a project id there is nothing to compare against, so no history is queried.
        if (serverTask.ProjectId is null)
        {
            return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
        }

        // Each pipeline is queried separately, so each list holds up to 100 of its own most recent
        // runs. The current task appears in one of them if it already has a completion time.
        var recentV1Runs = await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, ExecutionPipeline.V1, cancellationToken);
        var recentV2Runs = await GetRecentCompletedServerTasks(serverTask.Name, serverTask.ProjectId, serverTask.RunbookId, ExecutionPipeline.V2Resilient, cancellationToken);

        var errorRateOnV1Pipeline = CalculateFailureRate(recentV1Runs);
        var errorRateOnV2Pipeline = CalculateFailureRate(recentV2Runs);

        // The previous run is the newest by completion time across both lists after the current
        // task is dropped, whichever pipeline it ran on.
        var previousDeployment = recentV1Runs.Concat(recentV2Runs).Where(d => d.Id != serverTask.Id).OrderByDescending(d => d.CompletedTime).FirstOrDefault();
        // Example: a current V2Resilient run that Failed, with a previous V2Resilient run in any
        // non-Success state, gives true. If the previous run used V1, succeeded or does not exist,
        // the result is false.
        var isCurrentRunAnomaly = DidNotSucceedOnResilientPipeline(serverTask) && previousDeployment != null && DidNotSucceedOnResilientPipeline(previousDeployment);

        // Rates are passed as text with two decimals and a percent sign, so 7 failures out of 100
        // logs "7.00%". This line is logged whether or not an anomaly is raised.
        logger
            .EnrichLoggerWithServerTaskDetailsForCompatibilityDetector(serverTask)
            .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ExecutionAnomalyDetectorRuleAdditionalInformation)
            .ForContext("AnomalyDetector", RuleName(), false)
            .Information(
                "Error rates for deployments/runbook runs: {ErrorRateOnV1} on v1 pipeline based on {V1DeploymentsCount} deployments/runbook runs, {ErrorRateOnV2} on v2 pipeline based on {V2DeploymentsCount} deployments/runbook runs. Is current task in error {IsCurrentTaskInError}. Anomaly raised: {IsAnomaly}",
                $"{errorRateOnV1Pipeline:F2}%", recentV1Runs.Length, $"{errorRateOnV2Pipeline:F2}%", recentV2Runs.Length, serverTask.State == ServerTaskState.Failed, isCurrentRunAnomaly);

        if (isCurrentRunAnomaly)
        {
            return ExecutionAnomalyDetectionRuleResult.AnomalyDetected(
                ExecutionAnomalyDescription.Create(
                    "ServerTask {ServerTaskId} unsuccessfully finished in state {State}. Previous ServerTask {PreviousServerTaskId} finished in state {PreviousState}" +
                    "Error rates for deployments/runbook runs: {ErrorRateOnV1} on v1 pipeline based on {V1DeploymentsCount} deployments/runbook runs, {ErrorRateOnV2} on v2 pipeline based on {V2DeploymentsCount} deployments/runbook runs.",
                    serverTask.Id, serverTask.State, previousDeployment?.Id, previousDeployment?.State, $"{errorRateOnV1Pipeline:F2}%",
                    recentV1Runs.Length, $"{errorRateOnV2Pipeline:F2}%", recentV2Runs.Length));
        }

        return ExecutionAnomalyDetectionRuleResult.NoAnomalyDetected();
    }

    /// <summary>
    /// Any state other than Success counts here, not only Failed, whereas the failure rate counts
    /// Failed alone.
    /// </summary>
    static bool DidNotSucceedOnResilientPipeline(ServerTask serverTask) => serverTask.ExecutionPipeline == ExecutionPipeline.V2Resilient && serverTask.State != ServerTaskState.Success;

    async Task<ServerTask[]> GetRecentCompletedServerTasks(string? serverTaskName, ProjectId? projectId, string? runbookId, ExecutionPipeline executionPipeline, CancellationToken cancellationToken)
    {
        var queryable = serverTaskDocumentStore.Query();

        var completedDeploymentProcessRunsOrRunbookSnapshotRunsWithSameProjectAndRunbookAndTenantAndEnvironments = queryable.Where(s => s.Name == serverTaskName
                                                                                                                                        && s.ProjectId == projectId
                                                                                                                                        && s.RunbookId == runbookId
                                                                                                                                        && s.CompletedTime != null
                                                                                                                                        && s.ExecutionPipeline == executionPipeline);

        // Sorting by completion time, newest first, before Take keeps the 100 newest completed
        // runs.
        return await completedDeploymentProcessRunsOrRunbookSnapshotRunsWithSameProjectAndRunbookAndTenantAndEnvironments.OrderByDescending(d => d.CompletedTime).Take(100).ToArrayAsync(cancellationToken);
    }

    static double CalculateFailureRate(ServerTask[] last100DeploymentRuns)
    {
        // An empty list returns 0 instead of dividing zero by zero, which would give NaN.
        if (last100DeploymentRuns.Length == 0)
        {
            return 0;
        }

        return last100DeploymentRuns.Count(z => z.State == ServerTaskState.Failed) * 100d / last100DeploymentRuns.Length;
    }
}
