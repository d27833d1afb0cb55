/*
 * Builds the project context handed to an AI chat for one server task.
 * GetProjectContextForServerTask fetches the space and the task through the mediator, fills in the
 * space details, and adds project details when the task has a project id. It then branches on the
 * task name: "Deploy" goes to LoadDeploymentContext, "RunbookRun" goes to LoadRunbookContext, and
 * any other name returns the basic context. Each loader finds its record in a document store by
 * task id, then uses the mediator to get the release or runbook snapshot and the process whose
 * steps are copied into the context. Loader failures are logged and swallowed, so the caller can
 * get a partly filled context.
 */
using Octopus.AI;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace CalvaDor.AI;

public class AIChatContextFactory : IAIChatContextFactory
{
    /// <summary>
    /// Read-only store that is queried by task id to find the deployment behind a "Deploy" task.
    /// </summary>
    private readonly IReadOnlyDocumentStore<Deployment, Server.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore;
    /// <summary>
    /// Read-only store that is queried by task id to find the runbook run behind a "RunbookRun"
    /// task.
    /// </summary>
    private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
    private readonly IMediator mediator;
    private readonly ILogger logger;

    public AIChatContextFactory(
        IReadOnlyDocumentStore<Deployment, Server.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
        IMediator mediator,
        ILogger logger)
    {
        this.deploymentStore = deploymentStore;
        this.runbookRunStore = runbookRunStore;
        this.mediator = mediator;
        this.logger = logger;
    }

    /// <summary>
    /// The space, task and project lookups are awaited outside any try block, so a failure in them
    /// reaches the caller. Only the deployment or runbook loading is guarded.
    /// </summary>
    public async Task<AIChatProjectContext> GetProjectContextForServerTask(SpaceId spaceId, ServerTaskId serverTaskId, CancellationToken cancellationToken)
    {
        // Get space
        var space = (await mediator.Request<GetSpaceByIdRequest, GetSpaceByIdResponse>(new GetSpaceByIdRequest(spaceId), cancellationToken)).Resource;

        // Get ServerTask
        var serverTask = (await mediator.Request<GetServerTaskRequest, GetServerTaskResponse>(new GetServerTaskRequest(serverTaskId), cancellationToken)).Task;

        // Create basic project context
        var projectContext = new AIChatProjectContext
        {
            SpaceId = spaceId,
            SpaceName = space.Name,
        };

        // Load project info from serverTask.ProjectId
        if (serverTask.ProjectId is not null)
        {
            projectContext.ProjectId = serverTask.ProjectId;
            // Only the project name is copied from the response. The project is looked up in the
            // requested space, not in the task's own SpaceId.
            var project = (await mediator.Request<GetProjectByIdOrSlugRequest, GetProjectByIdOrSlugResponse>(new GetProjectByIdOrSlugRequest(spaceId, serverTask.ProjectId), cancellationToken)).ProjectResource;
            projectContext.ProjectName = project.Name;
        }

        // Optionally load deployment or runbook context
        if (serverTask.Name == "Deploy")
        {
            // Catching here keeps a missing release, snapshot or process from failing the whole
            // request. Fields set on projectContext before the throw stay set, so GitRef can be
            // filled while Steps is only partly built.
            try
            {
                await LoadDeploymentContext(serverTask, projectContext, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Information(ex, "Failed to load deployment context for task {ServerTaskId}, continuing with partial context", serverTaskId);
            }
        }
        else if (serverTask.Name == "RunbookRun")
        {
            try
            {
                await LoadRunbookContext(serverTask, projectContext, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Information(ex, "Failed to load runbook context for task {ServerTaskId}, continuing with partial context", serverTaskId);
            }
        }

        return projectContext;
    }

    /// <summary>
    /// The deployment is found by matching its TaskId to the task. The first match is taken, and
    /// the query applies no ordering.
    /// </summary>
    private async Task LoadDeploymentContext(TaskResource serverTask, AIChatProjectContext projectContext, CancellationToken cancellationToken)
    {
        // Get Deployment by TaskId
        var deployment = await deploymentStore.Query()
            .Where(d => d.TaskId == serverTask.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // When no deployment is found, the context keeps only what the caller already set.
        if (deployment is null)
        {
            logger.Information("No deployment found for task {TaskId}", serverTask.Id);
            return;
        }

        // The process snapshot request needs the task's space id, so a null id ends loading here.
        // The release request below uses the deployment's own SpaceId instead.
        if (serverTask.SpaceId is null)
        {
            logger.Information("SpaceId is null for task {TaskId}, cannot load deployment context", serverTask.Id);
            return;
        }

        // Then get Release by deployment.ReleaseId using mediator
        var release = (await mediator.Request<GetReleaseByIdRequest, GetReleaseByIdResponse>(new GetReleaseByIdRequest(deployment.SpaceId, deployment.ReleaseId), cancellationToken)).Release;

        // Capture git reference for deployment context with git-based processes
        if (release.VersionControlReference?.GitRef is not null)
        {
            // GitRef is set only when the release has a git reference. Otherwise the context has
            // no GitRef.
            projectContext.GitRef = release.VersionControlReference.GitRef.ToGitRef();
        }

        // Load deployment process steps
        var processSnapshot = (await mediator.Request<
            CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses.GetDeploymentProcessSnapshotRequest,
            CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses.GetDeploymentProcessSnapshotResponse>(
            new CalvaDor.MessageContracts.Features.Projects.DeploymentProcesses.GetDeploymentProcessSnapshotRequest(serverTask.SpaceId, release.ProjectDeploymentProcessSnapshotId.ToDeploymentProcessId()), cancellationToken)).DeploymentProcess;
        
        // Each step becomes a DeploymentStepInfo holding its name, its type value and its enabled
        // actions.
        foreach (var step in processSnapshot.Steps)
        {
            var stepInfo = new DeploymentStepInfo
            {
                Name = step.Name,
                Type = step.Type.Value
            };
            // Disabled actions are skipped. For example, a step with action A enabled and action B
            // disabled lists only A.
            foreach (var action in step.Actions.Where(a => !a.IsDisabled))
            {
                stepInfo.Actions.Add(new DeploymentActionInfo { Name = action.Name, ActionType = action.ActionType });
            }
            // A step whose actions are all disabled, or that has no actions, is left out of Steps.
            if (stepInfo.Actions.Count > 0)
                projectContext.Steps.Add(stepInfo);
        }
    }

    /// <summary>
    /// Works like LoadDeploymentContext for runbook runs: it finds the run by TaskId, then uses the
    /// run's snapshot to find the frozen process.
    /// </summary>
    private async Task LoadRunbookContext(TaskResource serverTask, AIChatProjectContext projectContext, CancellationToken cancellationToken)
    {
        // Get RunbookRun by TaskId
        var runbookRun = await runbookRunStore.Query()
            .Where(r => r.TaskId == serverTask.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (runbookRun is null)
        {
            logger.Information("No runbook run found for task {TaskId}", serverTask.Id);
            return;
        }

        if (serverTask.SpaceId is null)
        {
            logger.Information("SpaceId is null for task {TaskId}, cannot load runbook context", serverTask.Id);
            return;
        }

        // Get RunbookSnapshot to determine which runbook process was run
        var runbookSnapshotId = runbookRun.RunbookSnapshotId.ToRunbookSnapshotId();
        // The snapshot supplies the git reference and the frozen process id used below.
        var runbookSnapshot = (await mediator.Request<GetRunbookSnapshotByIdRequest, GetRunbookSnapshotByIdResponse>(new GetRunbookSnapshotByIdRequest(serverTask.SpaceId, runbookSnapshotId), cancellationToken)).RunbookSnapshot;

        // These are set only after the snapshot lookup succeeds, so a failed lookup leaves
        // IsRunbookContext false and RunbookName unset.
        projectContext.IsRunbookContext = true;
        projectContext.RunbookName = runbookRun.RunbookName;

        // Capture git reference for runbook context
        if (runbookSnapshot.GitReference?.GitRef is not null)
        {
            projectContext.GitRef = runbookSnapshot.GitReference.GitRef.ToGitRef();
        }

        // Load runbook process steps
        var runbookProcess = (await mediator.Request<GetRunbookProcessByIdRequestV2, GetRunbookProcessByIdResponseV2>(
            new GetRunbookProcessByIdRequestV2(
                runbookSnapshot.FrozenRunbookProcessId.ToString().ToRunbookProcessId(), serverTask.SpaceId), cancellationToken)).RunbookProcess;
        
        // Unlike deployment steps, runbook steps are added without their actions and without any
        // filtering, so every step of the process appears.
        foreach (var step in runbookProcess.Steps)
        {
            var stepInfo = new DeploymentStepInfo
            {
                Name = step.Name,
                Type = step.Type.Value
            };
            projectContext.Steps.Add(stepInfo);
        }
    }
}
