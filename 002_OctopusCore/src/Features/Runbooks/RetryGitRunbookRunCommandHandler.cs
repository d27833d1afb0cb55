/*
 * Retries a runbook run for a project whose runbooks live in Git by creating a new run from the
 * same snapshot and the original run's settings. Handle loads the project, run and snapshot and
 * requires the snapshot to carry a Git ref and commit. CheckSnapshotCommitIsValid then confirms
 * the ref still exists and still points at that exact commit. The runbook is loaded at that ref,
 * prompted form values are rebuilt by GetFormValues, a retry telemetry event is sent and the
 * creator is asked for exactly one new run. If the original environment is ephemeral,
 * UpdateEphemeralEnvironmentProjectRunbookRun records the retry on it before the new run is
 * returned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Features.Runbooks.Telemetry;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Runbooks
{
    public class RetryGitRunbookRunCommandHandler : IHandleCommand<RetryGitRunbookRunCommand, RetryGitRunbookRunResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
        private readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        private readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore;
        private readonly IGitRepositoryFactory gitRepositoryFactory;
        private readonly IGitRefResolver gitRefResolver;
        private readonly IRunbookRunCreator runbookRunCreator;
        private readonly IRunbookTelemetryService runbookTelemetryService;
        private readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentStore;

        public RetryGitRunbookRunCommandHandler(IReadOnlyDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore, IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore, IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore, IGitRefResolver gitRefResolver, IGitRepositoryFactory gitRepositoryFactory, IRunbookRunCreator runbookRunCreator, IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore, IRunbookTelemetryService runbookTelemetryService, IDocumentStore<DeploymentEnvironmentBase, string> environmentStore)
        {
            this.projectStore = projectStore;
            this.runbookStore = runbookStore;
            this.runbookRunStore = runbookRunStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.variableSetStore = variableSetStore;
            this.gitRefResolver = gitRefResolver;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.runbookRunCreator = runbookRunCreator;
            this.runbookTelemetryService = runbookTelemetryService;
            this.environmentStore = environmentStore;
        }

        public async Task<RetryGitRunbookRunResponse> Handle(RetryGitRunbookRunCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
            
            var runbookRun = await runbookRunStore.GetAsync(command.RunbookRunId.Value, cancellationToken);
            var snapshot = await runbookSnapshotStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
            // This covers both a missing snapshot and a snapshot without Git details; either case
            // gets the same pre-migration message.
            if (snapshot?.GitReference == null || snapshot.GitReference.GitCommit == null)
            {
                throw new DomainException("This run was created before the Runbooks in this project were migrated to a Git repository and cannot be re-run.");
            }

            // The returned value is the resolved ref object from the repository rather than the
            // snapshot's string, and it keys the runbook lookup below.
            var gitRef = await CheckSnapshotCommitIsValid(command.ProjectId, snapshot.GitReference.GitRef, snapshot.GitReference.GitCommit, cancellationToken);
            
            var runbookId = new RunbookGitId(project.Id.ToProjectId(), gitRef, runbookRun.RunbookId);
            var runbook = await runbookStore.GetAsync(runbookId, cancellationToken);
            
            // Form values are gathered before telemetry and creation, so a failure loading the
            // manifest variable set stops the retry before any event is sent.
            var formVariables = await GetFormValues(runbookRun, cancellationToken);
            await runbookTelemetryService.SendRunbookRunRetryEvent(project, runbook, runbookRun, cancellationToken);
            // Most arguments are copied from the previous run. A TenantId is wrapped in a
            // one-element array, or null is passed when the run had no tenant. The machine and
            // skip lists are copied into new arrays.
            var runs = await runbookRunCreator.Create(
                runbookId,
                new[] { runbookRun.EnvironmentId },
                cancellationToken,
                runbookRun.ForcePackageDownload,
                false,
                runbookRun.UseGuidedFailure,
                new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue(runbookRun.DebugMode.ToString()),
                new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.PriorityModeValue(runbookRun.Priority.ToString()),
                runbookRun.FailTargetDiscovery,
                snapshot.Id,
                runbookRun.Comments,
                runbookRun.TenantId != null ? new[] {runbookRun.TenantId} : null,
                queueTime: null, // We want the run to be triggered as soon as possible
                queueTimeExpiry: null,
                specificMachineIds: runbookRun.SpecificMachineIds.ToArray(),
                excludedMachineIds: runbookRun.ExcludedMachineIds.ToArray(),
                skipActions: runbookRun.SkipActions.ToArray(),
                formValues: formVariables,
                changeRequestSettings: runbookRun.ChangeRequestSettings);
            // Single throws unless the creator returned exactly one run, so the ephemeral update
            // and the response below always refer to that one run.
            await UpdateEphemeralEnvironmentProjectRunbookRun(runbookRun, runs.Single(), cancellationToken, project);
            
            return new RetryGitRunbookRunResponse(runs.Select(r => r.ToRunbookRunResource()).Single());
        }

        private async Task UpdateEphemeralEnvironmentProjectRunbookRun(RunbookRun previousRunbookRun, RunbookRun newRunbookRun, CancellationToken cancellationToken, Project project)
        {
            // The as cast yields null both when the environment is missing and when it is not
            // ephemeral, and both cases leave the environment untouched.
            var environment = (await environmentStore.GetOrNullAsync(previousRunbookRun.EnvironmentId.Value, cancellationToken)) as EphemeralDeploymentEnvironment;
            if (environment == null)
            {
                return;
            }
            
            // Provisioning is tried first. When it reports a change, the environment is saved and
            // deprovisioning is not attempted. The environment is written only when one of the two
            // calls returns true.
            if (environment.RetryProjectProvisioning(previousRunbookRun, newRunbookRun, project))
            {
                await environmentStore.Update(environment, cancellationToken);
                return;
            }
            
            if (environment.RetryProjectDeprovisioning(previousRunbookRun, newRunbookRun, project))
            {
                await environmentStore.Update(environment, cancellationToken);
            }
        }

        private async Task<CalvaDor.MessageContracts.Git.GitRef> CheckSnapshotCommitIsValid(CalvaDor.MessageContracts.Features.Projects.ProjectId projectId, string snapshotGitRef, string snapshotCommit, CancellationToken cancellationToken)
        {
            var repository = await gitRepositoryFactory.GetOrCreate(projectId, cancellationToken);
            // A null result means the ref the snapshot was taken from no longer exists in the
            // repository.
            var gitReference = await repository.ResolveGitRefOrNull(snapshotGitRef, cancellationToken);
            if (gitReference == null)
            {
                throw new DomainException($"This run cannot be re-run as '{snapshotGitRef}' is not longer present in the repository.");
            }
            
            // The comparison ignores case, so a commit hash stored in upper case still matches a
            // lower-case target. Any newer commit on the ref blocks the retry.
            if (!snapshotCommit.Equals(gitReference.Target.Value, StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException($"This run cannot be re-run as '{snapshotGitRef}' has been updated since this run was created.");
            }

            return gitReference.Reference;
        }
        
        private async Task<System.Collections.Generic.Dictionary<string, string>?> GetFormValues(RunbookRun runbookRun, CancellationToken cancellationToken)
        {
            // When the run has no manifest variable set, nothing is loaded and the method returns
            // null rather than an empty dictionary.
            var manifestVariableSet = runbookRun.ManifestVariableSetId != null
                ? await variableSetStore.GetAsync(new VariableSetDatabaseId(runbookRun.ManifestVariableSetId), cancellationToken)
                : null;

            // Only prompted variables are kept, and null values become empty strings. For example,
            // prompted Region=eu, prompted Notes=null and an unprompted X give {Region: eu, Notes:
            // ""}. ToDictionary throws if two prompted variables share a name.
            return manifestVariableSet?.Variables
                .Where(x => x.IsPrompted)
                .ToDictionary(x => x.Name, x => x.Value ?? string.Empty);
        }
    }
}
