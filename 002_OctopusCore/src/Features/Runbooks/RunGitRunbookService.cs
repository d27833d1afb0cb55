/*
 * Runs a Git-stored runbook for a set of run requests. It loads the runbook and its process at the
 * same ref and checks permissions. An empty request list is then rejected, and one published
 * snapshot of the runbook and process is created inside a unit of work. Each request creates runs
 * against that one snapshot, so all runs in a call use the same process content. The default
 * branch needs no further check; any other ref needs update rights on the runbook.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookSnapshots;
using Octopus.Core.Git;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Runbooks;

public class RunGitRunbookService : IRunGitRunbookService
{
    readonly IRunbookRunCreator runbookRunCreator;
    readonly IGitRefResolver gitRefResolver;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public RunGitRunbookService(IRunbookRunCreator runbookRunCreator, IGitRefResolver gitRefResolver, IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore, IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IOctopusQueryExecutor queryExecutor, IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.runbookRunCreator = runbookRunCreator;
        this.gitRefResolver = gitRefResolver;
        this.projectStore = projectStore;
        this.runbookStore = runbookStore;
        this.runbookProcessStore = runbookProcessStore;
        this.queryExecutor = queryExecutor;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Returns the runs from every request in request order, flattened into one list.
    /// </summary>
    public async Task<IReadOnlyList<RunbookRun>> RunGitRunbooks(
        RunbookGitId runbookId,
        Project project,
        RunGitRunbookRun[] runs,
        string? notes,
        IReadOnlyList<SelectedPackage>? selectedPackages,
        IReadOnlyList<SelectedGitResource>? selectedGitResources,
        CancellationToken cancellationToken)
    {
        var runbook = await runbookStore.GetAsync(runbookId, cancellationToken);
        // The process id is built from the runbook id's project, ref and slug, so the process
        // comes from the same ref as the runbook.
        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessGitId(runbookId.ProjectId, runbookId.GitRef, runbookId.Slug), cancellationToken);

        // Permissions are checked before the empty-runs check, so a caller without access gets the
        // access error even with zero runs.
        CheckPermissions(project, runbookId.GitRef, runbook);

        // This check comes before snapshot creation, so an empty request writes no snapshot.
        if (runs.Length == 0)
        {
            throw new DomainException("One or more Runs must be provided.");
        }

        // The snapshot is created once, outside the loop, and its id is shared by every run below.
        var snapshot = await unitOfWorkExecutor.Execute<ICreateRunbookSnapshotService, RunbookSnapshot>(
            async (RunbookSnapshots.ICreateRunbookSnapshotService service, CancellationToken ct) =>
            {
                return await service.CreateSnapshot(
                    runbook.Id,
                    runbookProcess.Id,
                    project.Id.ToProjectId(),
                    $"Snapshot {RandomStringGenerator.Generate(20)}",
                    notes,
                    selectedPackages,
                    selectedGitResources,
                    publish: bool.TrueString,
                    bypassPermissionsForSnapshotCreate: false,
                    ct);
            }, cancellationToken, "RunGitRunbooks");

        var runbookRuns = new List<RunbookRun>();

        foreach (var run in runs)
        {
            // Guided failure is resolved per request, since it depends on each run's own settings
            // as well as the runbook.
            var useGuidedFailure = await RunbookRunResourceFactory.ResolveGitRunbookGuidedFailure(runbook, run, queryExecutor, cancellationToken);

            // Each request targets its single environment; useDefaultSnapshot is false and the new
            // snapshot id is passed, so the run uses the snapshot just created.
            var createdRuns = await runbookRunCreator.Create(
                runbook.Id,
                [run.EnvironmentId],
                cancellationToken,
                run.ForcePackageDownload,
                useDefaultSnapshot: false,
                useGuidedFailure: useGuidedFailure,
                run.DebugMode,
                run.Priority,
                run.FailTargetDiscovery ?? false,
                snapshot.Id,
                run.Comments,
                tenantIds: run.TenantId != null ? [run.TenantId] : null,
                queueTime: run.QueueTime,
                queueTimeExpiry: run.QueueTimeExpiry,
                specificMachineIds: run.SpecificMachineIds,
                excludedMachineIds: run.ExcludedMachineIds,
                skipActions: run.SkipActions,
                formValues: run.FormValues,
                changeRequestSettings: run.ChangeRequestSettings);

            // Create returns a collection, so its runs are appended in order rather than added
            // singly.
            runbookRuns.AddRange(createdRuns);
        }

        return runbookRuns;
    }

    private void CheckPermissions(Project project, GitRef gitRef, Runbook runbook)
    {
        // The pattern fails unless the settings are GitPersistenceSettings whose ConversionState
        // reports runbooks in Git; a null ConversionState also fails and throws.
        if (project.PersistenceSettings is not GitPersistenceSettings { ConversionState.RunbooksAreInGit: true })
            throw new DomainException("Received a request for a Runbook on a version-controlled route for a project that does not have Runbooks in Git. To access this resource, use the route without a Git ref instead.");
        
        // The canonical names are compared exactly, so a ref differing from the default
        // branch only in letter case does not count as the default branch.
        if (gitRef.ToCanonicalName().Equals(((GitPersistenceSettings)project.PersistenceSettings).DefaultBranch.ToCanonicalName(), StringComparison.Ordinal))
            return;

        // Example: for ref refs/heads/feature and default refs/heads/main, the names differ, so
        // the caller must be able to update the runbook.
        var result = CheckRunbookEdit(runbook);
        if (!result.IsAllowed)
        {
            throw new UserDoesNotHaveAccessException(result);
        }
    }

    /// <summary>
    /// Permission to run on a non-default ref is decided by the runbook update check, not a
    /// run-specific check.
    /// </summary>
    private RestrictionResult CheckRunbookEdit(Runbook runbook)
    {
        return queryExecutor.GetAccessChecker<Runbook>().CanUpdate(runbook);
    }
}
