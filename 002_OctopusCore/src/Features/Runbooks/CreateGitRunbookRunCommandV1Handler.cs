/*
 * Handles a request to run a runbook whose definition lives in Git, filling in the Git-specific
 * steps of the shared run-creation flow in the base handler. Handle hands the command to the
 * inherited CreateRunbookRuns. The overrides here reject projects without Git-stored runbooks,
 * look up the runbook by name at the command's Git ref, and start the runs. Starting the runs
 * builds one run entry per environment and passes the requested package and Git resource
 * selections to the resolvers. It then builds a run plan at the same Git ref and sends a single
 * RunGitRunbookCommand through the mediator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.Runbooks;

public class CreateGitRunbookRunCommandV1Handler
    (
        IMediator mediator,
        ILogger log,
        IGitRunbookRunPlanBuilder runbookRunPlanBuilder,
        IGitResourceGitRefResolver gitResourceGitRefResolver,
        IPackageVersionResolver packageVersionResolver,
        IClock clock
    )
    : CreateRunbookRunCommandV1HandlerBase<CreateGitRunbookRunCommandV1, CreateGitRunbookRunResponseV1>(mediator, log, clock),
        IHandleCommand<CreateGitRunbookRunCommandV1, CreateGitRunbookRunResponseV1>
{
    public async Task<CreateGitRunbookRunResponseV1> Handle(CreateGitRunbookRunCommandV1 command, CancellationToken cancellationToken)
    {
        // The list of run and task pairs returned by the shared flow is wrapped unchanged in the
        // response.
        return new CreateGitRunbookRunResponseV1(await CreateRunbookRuns(command, cancellationToken));
    }

    protected override void ValidateProjectState(ProjectResource project)
    {
        // A project that keeps runbooks outside Git cannot be served on this Git-ref route, so the
        // request fails before any lookup or run is made.
        if (!project.AreRunbooksStoredInGit())
        {
            throw new InvalidOperationException(
                $"Received a request for a Runbook on a version-controlled route for project '{project.Name}' that does not have Runbooks in Git. To access this resource, use the route without a Git ref instead."
            );
        }
    }

    protected override async Task<RunbookResource> GetRunbook(
        CreateGitRunbookRunCommandV1 command,
        CancellationToken cancellationToken)
    {
        // The runbook is looked up by project name, Git ref and runbook name through the mediator
        // rather than read from a store directly.
        var result =
            await mediator.Request<GetRunbookByNameInGitRequestV1, GetRunbookByNameInGitResponseV1>(
                new GetRunbookByNameInGitRequestV1(command.ProjectName, command.GitRef, command.RunbookName),
                cancellationToken);
        return result.Resource!;
    }

    protected override async Task<List<RunRunbookServerTask>> RunRunbookAndReturnServerTasks(
        CreateGitRunbookRunCommandV1 command,
        ProjectResource project,
        RunbookResource runbook,
        TenantResource? tenant,
        DeploymentEnvironmentId[] environmentIds,
        CancellationToken cancellationToken)
    {
        var runCommand = await CreateRunGitRunbookCommand(command, project, runbook, tenant, environmentIds, cancellationToken);

        var response =
            await mediator.Do<RunGitRunbookCommand, RunGitRunbookResponse>(
                runCommand,
                cancellationToken);

        // Each returned resource becomes one pair of its id, converted to a runbook run id, and
        // its task id, keeping the order of the response.
        return response.Resources.Select(runRunbook => new RunRunbookServerTask(runRunbook.Id.ToRunbookRunId(), runRunbook.TaskId)).ToList();
    }

    async Task<RunGitRunbookCommand> CreateRunGitRunbookCommand(
        CreateGitRunbookRunCommandV1 command,
        ProjectResource project,
        RunbookResource runbook,
        TenantResource? tenant,
        DeploymentEnvironmentId[] environmentIds,
        CancellationToken cancellationToken)
    {
        // Builds one run per environment id, all sharing the same tenant and options; for example,
        // two environment ids give two runs that differ only in environment. Missing optional
        // flags become false and missing name lists become empty arrays.
        var runs = environmentIds.Select(environmentId =>
            new RunGitRunbookRun(environmentId)
            {
                TenantId = tenant?.Id.ToTenantId(),
                ForcePackageDownload = command.ForcePackageDownload ?? false,
                SkipActions = command.SkipStepNames?.ToArray() ?? [],
                SpecificMachineIds = command.SpecificMachineNames?.ToArray() ?? [],
                ExcludedMachineIds = command.ExcludedMachineNames?.ToArray() ?? [],
                UseGuidedFailure = command.UseGuidedFailure ?? false,
                DebugMode = command.DebugMode,
                FormValues = command.Variables,
                QueueTime = command.RunAt,
                QueueTimeExpiry = command.NoRunAfter
            }).ToArray();

        if (command.PackageVersion != null)
        {
            // A default package version is registered with the resolver only when the command
            // carries one.
            packageVersionResolver.Default(command.PackageVersion);
        }
        if (command.Packages != null)
        {
            // Each per-step package entry is added in the order given; a null list adds nothing.
            foreach (var packageStepName in command.Packages)
            {
                packageVersionResolver.Add(packageStepName);
            }
        }
        if (command.GitResources != null)
        {
            foreach (var gitResourceStepName in command.GitResources)
            {
                // Each Git resource entry is added the same way, and a null list adds nothing.
                gitResourceGitRefResolver.Add(gitResourceStepName);
            }
        }
        
        // The plan is built with the command's space id and Git ref, and the mediator is passed in
        // for its lookups.
        var runPlan = await runbookRunPlanBuilder.Build(
                command.SpaceId,
                mediator,
                project,
                runbook,
                command.GitRef,
                cancellationToken);
        // The space id here comes from the runbook, while the plan above used the command's space
        // id; the plan's selected packages and Git resources are attached to the command.
        var runRunbookCommand = new RunGitRunbookCommand(runbook.SpaceId, project.Id.ToProjectId(), command.GitRef, runbook.Id.ToRunbookId(), runs)
        {
            SelectedPackages = runPlan.GetSelectedPackages(),
            SelectedGitResources = runPlan.GetSelectedGitResources()
        };
        return runRunbookCommand;
    }
}
