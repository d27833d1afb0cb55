using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    /// <summary>
    /// Re-runs the teardown runbook for one project's ephemeral environment after a failed
    /// teardown, choosing the runbook version so a retry repeats the failed attempt rather than
    /// whatever the runbook has become since.
    /// </summary>
    public class DeprovisionEphemeralEnvironmentService
    {
        readonly IRunGitRunbookService runGitRunbookService;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IRunbookRunCreator runbookRunCreator;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IGitRefResolver gitRefResolver;

        public DeprovisionEphemeralEnvironmentService(IRunGitRunbookService runGitRunbookService,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IRunbookRunCreator runbookRunCreator,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IGitRefResolver gitRefResolver)
        {
            this.runGitRunbookService = runGitRunbookService;
            this.runbookStore = runbookStore;
            this.runbookRunCreator = runbookRunCreator;
            this.runbookRunStore = runbookRunStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.gitRefResolver = gitRefResolver;
        }

        /// <summary>
        /// Only valid when this project's status on the environment is DeprovisioningFailed; any
        /// other status throws before any runbook is looked up or started.
        /// </summary>
        public async Task<RunbookRun> RetryDeprovisioningEphemeralEnvironment(Project project,
            EphemeralDeploymentEnvironment environment,
            RunbookRun previousDeprovisioningRunbookRun,
            CancellationToken cancellationToken)
        {
            var status = environment.GetProvisioningStatusForProject(project);
            if (status != EphemeralEnvironmentProjectStatus.DeprovisioningFailed)
                throw new InvalidOperationException($"Cannot retry deprovisioning for an environment with status {status}");

            // Either snapshot may be null, when there is no previous run, no recorded provisioning
            // run, or the run has no stored snapshot; the identifier logic below falls back in
            // that case.
            var previousRunbookSnapshot = await GetSnapshotForRunbookRun(previousDeprovisioningRunbookRun, cancellationToken);
            var provisioningRunSnapshot = await GetSnapshotForRunbookRunId(environment.GetProvisioningRunbookRunId(project), cancellationToken);

            // Get the deprovisioning runbook out of the original deprovisioning snapshot or from the tip of the branch it was running on
            // Using the previous snapshot we can keep the retried deprovisioning runbook on the same version that failed to ensure we have
            // a consistent experience based on what they're used to. Otherwise if they've since changed the runbook, the new process would
            // run and could well fail to deprovision, meaning a re-run would have a different outcome to the original run they thought they
            // were just retrying each time.
            var deprovisioningRunbookIdentifier = GetDeprovisioningRunbookIdentifier(project, previousRunbookSnapshot, provisioningRunSnapshot);

            // A non-null Git ref is passed only for a RunbookGitId, and that is what routes the
            // run to the Git path; a database identifier yields null here.
            var runbookRun = await RunDeprovisioningRunbook(
                project, environment, deprovisioningRunbookIdentifier.ToLegacyStringId().ToRunbookId(), (deprovisioningRunbookIdentifier as RunbookGitId)?.GitRef.ToString(),
                cancellationToken);

            // Update the environment with the new deprovisioning runbook run to allow for the retried deprovisioning
            if (!environment.RetryProjectDeprovisioning(previousDeprovisioningRunbookRun, runbookRun, project))
                throw new DomainException("Failed to update the environment with the new deprovisioning runbook run");

            return runbookRun;
        }

        async Task<RunbookSnapshot?> GetSnapshotForRunbookRunId(RunbookRunId? runbookRunId, CancellationToken cancellationToken)
        {
            if (runbookRunId is null) return null;

            var runbookRun = await runbookRunStore.GetAsync(runbookRunId.Value, cancellationToken);

            return await GetSnapshotForRunbookRun(runbookRun, cancellationToken);
        }

        async Task<RunbookSnapshot?> GetSnapshotForRunbookRun(RunbookRun? runbookRun, CancellationToken cancellationToken)
        {
            if (runbookRun is null) return null;

            return await runbookSnapshotStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
        }

        /// <summary>
        /// Precedence for Git-stored runbooks: previous teardown snapshot ref, then provisioning
        /// snapshot ref, then the project's default branch. Database-stored runbooks ignore both
        /// snapshots.
        /// </summary>
        internal static RunbookIdentifier GetDeprovisioningRunbookIdentifier(Project project,
            RunbookSnapshot? previousDeprovisioningRunSnapshot,
            RunbookSnapshot? provisioningRunSnapshot)
        {
            // Checked before the persistence branch so both Git and database projects fail the
            // same way when no teardown runbook is configured.
            if (project.DeprovisioningRunbookId == null)
                throw new DomainException("Unable to retry deprovisioning as the project does not have a deprovisioning runbook configured");

            // Work out which kind of runbook ID we should be using - the following checks have the logic
            if (project.PersistenceSettings is GitPersistenceSettings s && (s.ConversionState?.RunbooksAreInGit ?? false))
            {
                // 1. If the previous snapshot has a Git ref, that's the only one we can use
                if (previousDeprovisioningRunSnapshot?.GitReference?.GitRef != null)
                    return new RunbookGitId(project.Id.ToProjectId(), previousDeprovisioningRunSnapshot.GitReference.GitRef.ToGitRef(), project.DeprovisioningRunbookId.Value);

                // 2. If the provisioning run snapshot has a Git ref, that's a fallback for more recently provisioned environments (possibly caused by a bug/blocked retry from before)
                if (provisioningRunSnapshot?.GitReference?.GitRef != null)
                    return new RunbookGitId(project.Id.ToProjectId(), provisioningRunSnapshot.GitReference.GitRef.ToGitRef(), project.DeprovisioningRunbookId.Value);

                // 3. Fallback to the default branch, if we've got this far (old environment without a git ref, can happen for older environments from before this work)
                return new RunbookGitId(project.Id.ToProjectId(), s.DefaultBranch, project.DeprovisioningRunbookId.Value);
            }

            return new RunbookDatabaseId(project.DeprovisioningRunbookId.Value);
        }

        /// <summary>
        /// The Git ref, not the runbook ID, decides which path runs; the same runbook ID is used on
        /// both paths.
        /// </summary>
        async Task<RunbookRun> RunDeprovisioningRunbook(Project project, EphemeralDeploymentEnvironment environment,
            RunbookId runbookId, string? gitRef, CancellationToken cancellationToken)
        {
            RunbookRun? runbookRun;
            if (gitRef is null)
                runbookRun = await RunDeprovisioningDatabaseRunbook(environment, runbookId, cancellationToken);
            else
                runbookRun = await RunDeprovisioningGitRunbook(project, environment, runbookId, gitRef.ToGitRef(), cancellationToken);
            return runbookRun;
        }

        async Task<RunbookRun> RunDeprovisioningGitRunbook(Project project, EphemeralDeploymentEnvironment environment,
            RunbookId runbookId, GitRef gitRef, CancellationToken cancellationToken)
        {
            // If the stored ref no longer resolves, for example a deleted branch, the default
            // branch is used instead of failing the retry.
            var resolvedGitRef = await gitRefResolver.TryResolveOrDefaultBranch(gitRef.Value, project, cancellationToken);
            var runbookDefinition = new RunbookGitId(project.Id.ToProjectId(), resolvedGitRef, runbookId.Value);
            var runbookRun = new RunGitRunbookRun(environment.Id.ToDeploymentEnvironmentId());

            // Exactly one run is requested for the one environment, so First takes that run; no
            // packages or Git resources are preselected.
            var deprovisioningRunResults = await runGitRunbookService.RunGitRunbooks(runbookDefinition, project, [runbookRun], null, Array.Empty<SelectedPackage>(), Array.Empty<SelectedGitResource>(), cancellationToken);

            return deprovisioningRunResults.First();
        }

        async Task<RunbookRun> RunDeprovisioningDatabaseRunbook(EphemeralDeploymentEnvironment environment,
            RunbookId runbookId, CancellationToken cancellationToken)
        {
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookId.Value), cancellationToken);
            // Runs the published snapshot, not the current draft, with guided failure and manual
            // interruption handling off; one environment gives one run, which Single enforces.
            return (await runbookRunCreator.Create(
                    runbook.Id,
                    [environment.Id.ToDeploymentEnvironmentId()],
                    cancellationToken,
                    useGuidedFailure: false,
                    runbookSnapshotNameOrId: runbook.PublishedRunbookSnapshotId))
                .Single();
        }
    }
}
