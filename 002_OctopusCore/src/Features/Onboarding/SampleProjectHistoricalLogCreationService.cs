/*
 * Fakes past deployment history for a sample project. For each environment, it first stores a
 * deployment and its server task. It then writes a scripted task log for each task that mirrors
 * the sample process's steps. All records are created inside one unit-of-work call before any log
 * is written, so logs are only written for tasks that were already stored. The log text is fixed
 * wording filled with project, release and environment names; nothing is actually run.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Onboarding;

public class SampleProjectHistoricalLogCreationService
{
    readonly IServerTaskFactory serverTaskFactory;
    readonly ITaskLogFactory taskLogFactory;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public SampleProjectHistoricalLogCreationService(IServerTaskFactory serverTaskFactory, ITaskLogFactory taskLogFactory, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.serverTaskFactory = serverTaskFactory;
        this.taskLogFactory = taskLogFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Environments are handled in list order. Phase one stores the records and returns them keyed
    /// by environment Id; phase two writes one log per environment.
    /// </summary>
    public async Task CreateHistoricalDeploymentLogs(Project project, Release release, List<DeploymentEnvironmentBase> deploymentEnvironments, CancellationToken cancellationToken)
    {
        var deploymentServerTasks = await CreateDeploymentServerTaskForEnvironments(project, release, deploymentEnvironments, cancellationToken);

        foreach (var environment in deploymentEnvironments)
        {
            if (deploymentServerTasks.TryGetValue(environment.Id, out var serverTask))
            {
                // The version must equal the exact string "0.0.2" for the log to get the simulated
                // warning. Any other version logs no warning.
                WriteTaskLog(serverTask, project, release, environment, includeWarning: release.Version.Equals("0.0.2"));
            }
        }
    }

    async Task<Dictionary<string, Core.Model.ServerTasks.ServerTask>> CreateDeploymentServerTaskForEnvironments(
        Project project,
        Release release,
        List<DeploymentEnvironmentBase> environments,
        CancellationToken cancellationToken)
    {
        var deploymentServerTasks = new Dictionary<string, Core.Model.ServerTasks.ServerTask>();

        // The executor supplies the task store and the deployment store to the lambda, and the
        // records for every environment are added in this single call. The nameof argument passes
        // the method's name to the executor.
        await unitOfWorkExecutor.Execute<IDocumentStore<Core.Model.ServerTasks.ServerTask, string>,
                IDocumentStore<Core.Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>>(
            async (serverTaskDocumentStore, deploymentDocumentStore, ct) =>
            {
                foreach (var environment in environments)
                {
                    // The Id must be allocated before the deployment is constructed, because the
                    // Deployment constructor takes it.
                    var deploymentId = await deploymentDocumentStore.AllocateId(ct);
                    var deployment = new Core.Model.Projects.Deployment(deploymentId, project, release, environment, null);
                    deployment.DeployedBy = "System";
                    deployment.Name = $"Deploy to {environment.Name}";
                    await deploymentDocumentStore.Add(deployment, ct);

                    // The task is created only after the deployment is stored, because the factory
                    // needs the deployment. The deployment is then updated with the task's Id, so
                    // each deployment points at its own task.
                    var serverTask = await serverTaskFactory.SampleProjectDeployment(deployment, project, release, environment, ct);
                    await serverTaskDocumentStore.Add(serverTask, ct);

                    deployment.TaskId = serverTask.Id;
                    await deploymentDocumentStore.AsSystemRunner().Update(deployment, ct);
                    // Dictionary.Add throws if the list holds the same environment Id twice, which
                    // aborts the work inside the executor.
                    deploymentServerTasks.Add(environment.Id, serverTask);
                }
            },
            cancellationToken,
            nameof(CreateDeploymentServerTaskForEnvironments));

        return deploymentServerTasks;
    }

    void WriteTaskLog(Core.Model.ServerTasks.ServerTask serverTask, Project project, Release release, DeploymentEnvironmentBase environment, bool includeWarning = false)
    {
        // The log is tied to the server task through the task's correlation id. This is how the
        // log becomes that deployment's history.
        var taskLog = taskLogFactory.Create(serverTask.GetCorrelationId());
        taskLog.Info($"Deploy {project.Name} release {release.Version} to {environment.Name}");

        if (includeWarning)
            taskLog.Warn("This line simulates a warning encountered during your deployment that should be investigated, but is insufficient to fail the whole deployment. Deployments with warnings show a small triangle in the deployment status icon.");

        // The success line is written before the step blocks. Blocks then appear in call order:
        // acquire packages, steps one to three, then release packages.
        taskLog.Info("The deployment completed successfully.");

        WriteAcquirePackages(taskLog);
        WriteStepOneTaskLogs(taskLog, project, release, environment);
        WriteStepTwoTaskLogs(taskLog, environment);
        WriteStepThreeTaskLogs(taskLog);

        var releaseArtifacts = taskLogFactory.PlanFutureBlock(taskLog, "Release packages");
        releaseArtifacts.Info("There are no packages to be released.");
        taskLogFactory.Finish(releaseArtifacts);

        // The root log is finished only after every child block has been finished or abandoned.
        taskLogFactory.Finish(taskLog);
    }

    void WriteAcquirePackages(ITaskLog taskLog)
    {
        var acquirePackagesBlock = taskLogFactory.PlanFutureBlock(taskLog, "Acquire packages");
        acquirePackagesBlock.Write(Octopus.Diagnostics.LogCategory.Info, "Acquiring packages");
        acquirePackagesBlock.Write(Octopus.Diagnostics.LogCategory.Info, "Making a list of packages to acquire");
        acquirePackagesBlock.Write(Octopus.Diagnostics.LogCategory.Info, "All packages have been acquired");
        acquirePackagesBlock.Write(Octopus.Diagnostics.LogCategory.Finished, "Finished");
        // The block is flushed before it is finished. This is the only block here that writes
        // through Write with explicit categories and ends with a Finished entry.
        acquirePackagesBlock.Flush();
        taskLogFactory.Finish(acquirePackagesBlock);
    }

    void WriteStepOneTaskLogs(ITaskLog taskLog, Project project, Release release, DeploymentEnvironmentBase environment)
    {
        var step = taskLogFactory.PlanFutureBlock(taskLog, "Step 1: Deploy your code");
        step.Info("Deploy your code complete");

        var deploymentTargetBlock = taskLogFactory.PlanFutureBlock(step, SampleProjectConstants.GetDeploymentTargetName(environment.Name) ?? "");
        var createArtifactsFromOfflineDrops = taskLogFactory.PlanFutureBlock(deploymentTargetBlock, "Creating Artifacts from Offline Drops");
        // The artifact name combines the string forms of the project and environment objects, the
        // target name and the release version.
        createArtifactsFromOfflineDrops.Info($"Created artifact {project}.{environment}.{SampleProjectConstants.GetDeploymentTargetName(environment.Name)}.{release.Version}.zip");
        taskLogFactory.Finish(createArtifactsFromOfflineDrops);
        taskLogFactory.Finish(deploymentTargetBlock);

        taskLogFactory.Finish(step);
    }

    /// <summary>
    /// The parameter holds the whole environment, and only its Name is used, so Staging logs
    /// "Hello, Staging!".
    /// </summary>
    void WriteStepTwoTaskLogs(ITaskLog taskLog, DeploymentEnvironmentBase environmentName)
    {
        var step = taskLogFactory.PlanFutureBlock(taskLog, "Step 2: Execute some scripted instructions");

        var worker = taskLogFactory.PlanFutureBlock(step, "Worker");
        worker.Info("Leasing WindowsDefault dynamic worker...");
        worker.Info("Obtained WindowsDefault worker lease successfully.");
        worker.Info($"Hello, {environmentName.Name}!");
        worker.Info("Inline scripted instructions are being executed");

        taskLogFactory.Finish(worker);
        taskLogFactory.Finish(step);
    }

    void WriteStepThreeTaskLogs(ITaskLog taskLog)
    {
        var step = taskLogFactory.PlanFutureBlock(taskLog, "Step 3: Send an email");

        var worker = taskLogFactory.PlanFutureBlock(step, "Worker");
        // This mirrors the email step, whose condition expression reads IsSmtpConfigured. The step
        // is logged as skipped rather than run.
        worker.Info("Step \"Send an email\" runs on a variable run condition which was evaluated as false; skipping.");
        // Both blocks are abandoned instead of finished, so they show as skipped. The child is
        // abandoned and flushed before its parent.
        worker.Abandon();
        worker.Flush();
        step.Abandon();
        step.Flush();
    }
}
