/*
 * Decides whether a server task is a deployment into an ephemeral environment and, if it is,
 * whether it may run now, must wait, or must fail, based on that environment's provisioning status
 * for the deployment's project. Both public methods go through the private classification step,
 * which loads the task's environment and checks its concrete type. CheckDeploymentState then loads
 * the deployment and its project, tags a tracing activity, and writes progress into a "Provision
 * environment" task log block looked up or created by the task's correlation id. The block is
 * finished on provisioned, failed or unexpected states and left open while waiting. The extension
 * method at the end turns the state/reason pair into a task precondition result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentDeploymentManagementService
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore;
    /// <summary>
    /// Environments come back as the base type, so callers must type-test for
    /// EphemeralDeploymentEnvironment to tell ephemeral ones apart.
    /// </summary>
    private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectStore;

    public EphemeralEnvironmentDeploymentManagementService(
        ITaskLogFactory taskLogFactory,
        IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<Project, string> projectStore)
    {
        this.taskLogFactory = taskLogFactory;
        this.deploymentStore = deploymentStore;
        this.environmentStore = environmentStore;
        this.projectStore = projectStore;
    }

    /// <summary>
    /// Yes/no form of the classification, used to decide whether the precondition applies at all;
    /// the environment the classification found is discarded here.
    /// </summary>
    public async Task<bool> TaskIsEphemeralEnvironmentDeployment(ServerTask task, CancellationToken cancellationToken)
    {
        var result = await IsEphemeralEnvironmentDeployment(task, cancellationToken);
        return result is EphemeralEnvironmentDeploymentResult.IsEphemeralEnvironmentDeployment;
    }

    /// <summary>
    /// Non-ephemeral tasks get RunNow so this check never holds them back, while a missing
    /// deployment or project fails the task instead of waiting.
    /// </summary>
    public async Task<EphemeralEnvironmentDeploymentManageServiceResult> CheckDeploymentState(ServerTask task, CancellationToken cancellationToken)
    {
        var isEphemeralEnvironmentDeploymentResult = await IsEphemeralEnvironmentDeployment(task, cancellationToken);
        if (isEphemeralEnvironmentDeploymentResult is not EphemeralEnvironmentDeploymentResult.IsEphemeralEnvironmentDeployment isEphemeralEnvironmentDeployment)
        {
            return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.RunNow, "Not an ephemeral environment deployment");
        }

        var ephemeralEnvironmentDeployment = isEphemeralEnvironmentDeployment.Environment;
        // Provisioning status is tracked per project, so the deployment is needed only to reach
        // its ProjectId and, below, its release and deployment ids for tracing.
        var deployment = await deploymentStore.GetOrNullAsync(task.GetDeploymentId(), cancellationToken);
        if (deployment == null)
        {
            return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Fail, "Deployment not found for deployment to ephemeral environment");
        }

        var project = await projectStore.GetOrNullAsync(deployment.ProjectId.Value, cancellationToken);
        if (project == null)
        {
            return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Fail, "Project not found for deployment to ephemeral environment");
        }

        // The activity starts only after both lookups succeed, so the early returns above are not
        // traced; StartActivity can return null when nothing is listening, hence the
        // null-conditional tags.
        using var activity = ActivitySources.Default.StartActivity("EphemeralEnvironmentDeploymentManagementService.CheckDeploymentState");
        activity?.AddTag("octopus.project_id", deployment.ProjectId);
        activity?.AddTag("octopus.environment_id", ephemeralEnvironmentDeployment.Id);
        activity?.AddTag("octopus.release_id", deployment.ReleaseId);
        activity?.AddTag("octopus.deployment_id", deployment.Id);

        // Fetched or created before the status switch so that every branch, including the waiting
        // ones, writes into the same named block.
        var taskLog = GetOrCreateTaskLogBlockForProvisionEnvironment(task);
        // Both the status and the runbook run id are read for this project; the run id may be
        // null, and each branch below falls back to a message without a link.
        var environmentProvisioningStatus = ephemeralEnvironmentDeployment.GetProvisioningStatusForProject(project);
        var provisionRunbookRunId = ephemeralEnvironmentDeployment.GetProvisioningRunbookRunId(project);
        switch (environmentProvisioningStatus)
        {
            // NotProvisioned and Deprovisioned are handled alike: the deployment waits for
            // provisioning to start, and the log block stays open.
            case EphemeralEnvironmentProjectStatus.NotProvisioned:
            case EphemeralEnvironmentProjectStatus.Deprovisioned:
                taskLog.Info("Waiting for provisioning to start");
                return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Wait, "Waiting for environment to be provisioned");
            case EphemeralEnvironmentProjectStatus.Provisioning:
                if (provisionRunbookRunId != null)
                {
                    // The message embeds a bracketed link text followed by the runbook run's web
                    // URL in parentheses, resolved from the environment's space and the run id.
                    taskLog.Info(
                        "Waiting for provisioning to complete: " +
                        $"[Runbook run](" +
                        $"{Routes.WebUrlResolver.ResolveRunbookRunWebUrl(ephemeralEnvironmentDeployment.SpaceId, provisionRunbookRunId.Value)}" +
                        $")");
                }
                else
                {
                    taskLog.Info("Waiting for provisioning to complete");
                }

                return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Wait, "Waiting for environment to be provisioned");
            case EphemeralEnvironmentProjectStatus.Provisioned:
                if (provisionRunbookRunId != null)
                {
                    taskLog.Info("Provisioning complete: " +
                                 $"[Runbook run](" +
                                 $"{Routes.WebUrlResolver.ResolveRunbookRunWebUrl(ephemeralEnvironmentDeployment.SpaceId, provisionRunbookRunId.Value)}" +
                                 $")");
                }
                else
                {
                    taskLog.Info("Provisioning complete");
                }

                // Finishing the block before returning RunNow closes it; the empty reason is never
                // read, because RunNow conversion passes only the precondition name.
                taskLogFactory.Finish(taskLog);
                return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.RunNow, string.Empty);
            // A failed provisioning is logged as Fatal and fails the deployment rather than
            // waiting for a retry.
            case EphemeralEnvironmentProjectStatus.ProvisioningFailed:
                if (provisionRunbookRunId != null)
                {
                    taskLog.Fatal("Provisioning failed. See " +
                                  "[Runbook run](" +
                                  $"{Routes.WebUrlResolver.ResolveRunbookRunWebUrl(ephemeralEnvironmentDeployment.SpaceId, provisionRunbookRunId.Value)}" +
                                  $") for details.");
                }
                else
                {
                    taskLog.Fatal("Provisioning failed");
                }

                taskLogFactory.Finish(taskLog);
                return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Fail, "Provisioning of environment has failed");
            // Any status not listed above fails the deployment instead of waiting, so a status
            // added to the enum fails deployments until it is handled here.
            default:
                taskLog.Fatal(
                    $"Environment '{ephemeralEnvironmentDeployment.Name}' is in an unexpected provisioning state '{environmentProvisioningStatus}', failing the deployment.");
                taskLogFactory.Finish(taskLog);
                return new EphemeralEnvironmentDeploymentManageServiceResult(DeploymentPreconditionCheckState.Fail,
                    $"Environment '{ephemeralEnvironmentDeployment.Name}' is in an unexpected provisioning state '{environmentProvisioningStatus}'");
        }
    }

    /// <summary>
    /// A task counts as ephemeral only if it is a deployment, has an environment id, and that id
    /// loads an EphemeralDeploymentEnvironment; a null lookup result also fails the type pattern
    /// and yields the not-ephemeral case.
    /// </summary>
    private async Task<EphemeralEnvironmentDeploymentResult> IsEphemeralEnvironmentDeployment(ServerTask task, CancellationToken cancellationToken)
    {
        if (!task.IsDeployment() || task.EnvironmentId == null)
        {
            return new EphemeralEnvironmentDeploymentResult.IsNotEphemeralEnvironmentDeployment();
        }

        var environment = await environmentStore.GetOrNullAsync(task.EnvironmentId.Value, cancellationToken);

        if (environment is not EphemeralDeploymentEnvironment ephemeralEnvironmentDeployment)
        {
            return new EphemeralEnvironmentDeploymentResult.IsNotEphemeralEnvironmentDeployment();
        }

        return new EphemeralEnvironmentDeploymentResult.IsEphemeralEnvironmentDeployment(ephemeralEnvironmentDeployment);
    }

    /// <summary>
    /// Any exception from Get is treated as "no block yet", and a new one is created with the
    /// "Provision environment" header flagged as Info, Process and Wait.
    /// </summary>
    private ITaskLog GetOrCreateTaskLogBlockForProvisionEnvironment(ServerTask task)
    {
        try
        {
            return taskLogFactory.Get(task.GetCorrelationId());
        }
        catch (Exception)
        {
            var taskLog = taskLogFactory.Create(task.GetCorrelationId());
            taskLog.Write(LogCategory.Info | LogCategory.Process | LogCategory.Wait, "Provision environment");
            return taskLog;
        }
    }

    /// <summary>
    /// Closed two-case result: the abstract base has only these nested records, so a pattern match
    /// on IsEphemeralEnvironmentDeployment both tests and extracts the environment.
    /// </summary>
    abstract record EphemeralEnvironmentDeploymentResult
    {
        public record IsEphemeralEnvironmentDeployment(EphemeralDeploymentEnvironment Environment) : EphemeralEnvironmentDeploymentResult;

        public record IsNotEphemeralEnvironmentDeployment : EphemeralEnvironmentDeploymentResult;
    }
}

public static class EphemeralEnvironmentDeploymentManageServiceResultExtensionMethods
{
    /// <summary>
    /// Wait and Fail carry the reason through, RunNow drops it, and any other state value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static Tasks.TaskPreconditionCheckResult ToTaskPreconditionCheckResult(this EphemeralEnvironmentDeploymentManageServiceResult result, string preconditionName) =>
        result.State switch
        {
            DeploymentPreconditionCheckState.RunNow => Tasks.TaskPreconditionCheckResult.RunNow(preconditionName),
            DeploymentPreconditionCheckState.Fail => Tasks.TaskPreconditionCheckResult.Fail(result.Reason, preconditionName),
            DeploymentPreconditionCheckState.Wait => Tasks.TaskPreconditionCheckResult.Wait(result.Reason, preconditionName),
            _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
        };
}
