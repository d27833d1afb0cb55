/*
 * Runs a project's provisioning runbook against an ephemeral environment and records the result on
 * the environment's per-project status. The runbook comes either from Git at a given ref or from
 * the database using its published snapshot. ProvisionEphemeralEnvironmentForRelease is the
 * first-attempt path: it skips projects not in a provisionable state and marks the project
 * provisioned outright when no runbook is configured. It records any exception from starting the
 * run as a failed status instead of rethrowing. RetryProvisioningEphemeralEnvironment accepts only
 * a ProvisioningFailed status, works out which runbook and ref to use, and throws on any failure.
 * Both paths go through RunProvisioningRunbook, and because every store here is read-only, saving
 * the changed environment is left to the caller.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public class ProvisionEphemeralEnvironmentService
    {
        /// <summary>
        /// Used only for runbooks stored in Git, through RunProvisioningGitRunbook.
        /// </summary>
        private readonly IRunGitRunbookService runGitRunbookService;
        /// <summary>
        /// Read for database runbooks to get the runbook's published snapshot id.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        /// <summary>
        /// Used only on a retry with no previous run, to find the newest deployment to the
        /// environment and, through releaseStore, the Git ref of its release.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore;
        private readonly IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore;
        /// <summary>
        /// Creates runs for runbooks stored in the database.
        /// </summary>
        private readonly IRunbookRunCreator runbookRunCreator;
        /// <summary>
        /// Passed to ProjectProvisioningFailed when a failure is recorded.
        /// </summary>
        private readonly IClock clock;
        private readonly ILogger logger;

        public ProvisionEphemeralEnvironmentService(IRunGitRunbookService runGitRunbookService,
                                                    IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
                                                    IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentStore,
                                                    IReadOnlyDocumentStore<Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseStore,
                                                    IRunbookRunCreator runbookRunCreator,
                                                    IClock clock,
                                                    ILogger logger)
        {
            this.runGitRunbookService = runGitRunbookService;
            this.runbookStore = runbookStore;
            this.deploymentStore = deploymentStore;
            this.releaseStore = releaseStore;
            this.runbookRunCreator = runbookRunCreator;
            this.clock = clock;
            this.logger = logger;
        }

        /// <summary>
        /// The Git ref comes from the release, so a release with no GitRef runs the runbook from
        /// the database. Failures while starting the run or recording it end as a
        /// ProvisioningFailed status, not an exception. Failures in the status check itself, or in
        /// the no-runbook branch, are not caught.
        /// </summary>
        public async Task ProvisionEphemeralEnvironmentForRelease(Project project,
                                                                  Release release,
                                                                  EphemeralDeploymentEnvironment environment,
                                                                  CancellationToken cancellationToken)
        {
            // StartActivity returns null when nothing is listening, which is why every later use
            // goes through ?.
            using var activity = ActivitySources.Default.StartActivity($"{nameof(ProvisionEphemeralEnvironmentService)}.{nameof(ProvisionEphemeralEnvironmentForRelease)}", ActivityKind.Internal);

            activity?.AddTag("octopus.project_id", project.Id);
            activity?.AddTag("octopus.environment_id", environment.Id);
            activity?.AddTag("octopus.release_id", release.Id);

            // Only NotProvisioned and Deprovisioned continue. A project that already failed is
            // never retried here; that needs RetryProvisioningEphemeralEnvironment.
            if (!EnvironmentCanBeProvisioned(environment, project))
            {
                return;
            }

            if (project.ProvisioningRunbookId is null)
            {
                activity?.AddEvent(new ActivityEvent("No provisioning runbook configured for project"));
                logger.Verbose("No provisioning runbook configured for project {ProjectName}, Ephemeral environment {EnvironmentName} will be marked as provisioned.", project.Name, environment.Name);

                // With no runbook there is nothing to run, so the project goes straight to
                // provisioned without a runbook run.
                environment.ProjectProvisioned(project);
                return;
            }

            // The try covers both starting the run and ProvisionProject, so a failure in either is
            // logged and turned into ProvisioningFailed, and the method still returns normally.
            try
            {
                var runbookRun = await RunProvisioningRunbook(project, environment, project.ProvisioningRunbookId, release.GitRef, cancellationToken);

                environment.ProvisionProject(project, runbookRun);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Provisioning failed for project {ProjectName} on ephemeral environment {EnvironmentName}", project.Name, environment.Name);
                // Only the exception message is kept on the environment; the full exception goes
                // to the log above.
                environment.ProjectProvisioningFailed(project, ex.Message, clock);
            }
        }

        /// <summary>
        /// Unlike the first-attempt path, this throws on every failure and leaves the status alone
        /// until RetryProjectProvisioning succeeds. previousRunbookRun may be null, and then the
        /// runbook comes from the project's settings.
        /// </summary>
        public async Task<RunbookRun> RetryProvisioningEphemeralEnvironment(Project project,
                                                                            EphemeralDeploymentEnvironment environment,
                                                                            RunbookRun previousRunbookRun,
                                                                            CancellationToken cancellationToken)
        {
            var previousProvisioningStatus = environment.GetProvisioningStatusForProject(project);

            // The status is checked before any activity starts, so a rejected retry leaves no
            // trace span.
            if (previousProvisioningStatus != EphemeralEnvironmentProjectStatus.ProvisioningFailed)
            {
                throw new InvalidOperationException($"Cannot retry provisioning for an environment with status {previousProvisioningStatus}");
            }

            using var activity = ActivitySources.Default.StartActivity($"{nameof(ProvisionEphemeralEnvironmentService)}.{nameof(RetryProvisioningEphemeralEnvironment)}", ActivityKind.Internal);

            activity?.AddTag("octopus.project_id", project.Id);
            activity?.AddTag("octopus.environment_id", environment.Id);

            var provisioningRunbookIdentifier = await GetProvisioningRunbookIdentifier(project, environment, previousRunbookRun, cancellationToken);

            // The identifier is flattened into a runbook id and an optional ref string. Only a
            // RunbookGitId yields a ref, through GitRef.ToString(); a RunbookDatabaseId yields
            // null, which sends RunProvisioningRunbook down the database branch.
            var runbookRun = await RunProvisioningRunbook(project, environment, provisioningRunbookIdentifier.ToLegacyStringId().ToRunbookId(), provisioningRunbookIdentifier is RunbookGitId gitId ? gitId.GitRef.ToString() : null, cancellationToken);

            if (runbookRun == null)
            {
                throw new InvalidOperationException("Failed to retry provisioning of environment");
            }

            // A false result from the environment means it refused to swap the previous run for
            // the new one; this becomes a DomainException after the new run has already been
            // started.
            if (!environment.RetryProjectProvisioning(previousRunbookRun, runbookRun, project))
            {
                throw new DomainException("Failed to update the environment with the new provisioning runbook run");
            }

            // The run id is tagged only once the environment has accepted the new run.
            activity?.AddTag("octopus.runbook_run_id", runbookRun.Id);
            return runbookRun;
        }

        /// <summary>
        /// Resolution order: the previous run's runbook wins over the project's current
        /// ProvisioningRunbookId, so a retry repeats the runbook that failed even if the setting
        /// has changed since.
        /// </summary>
        private async Task<RunbookIdentifier> GetProvisioningRunbookIdentifier(Project project,
                                                                               EphemeralDeploymentEnvironment environment,
                                                                               RunbookRun previousRunbookRun,
                                                                               CancellationToken cancellationToken)
        {
            if (previousRunbookRun is not null)
            {
                // The property pattern matches only Git persistence with RunbooksAreInGit true. A
                // Git project whose runbooks are still in the database falls through to a database
                // id. In the Git case the ref is taken from the previous run's
                // VersionControlReference.
                if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true })
                {
                    return new RunbookGitId(project.Id.ToProjectId(), previousRunbookRun.VersionControlReference.GitRef.ToGitRef(), previousRunbookRun.RunbookId);
                }

                return new RunbookDatabaseId(previousRunbookRun.RunbookId);
            }

            // Reached only when there is no previous run to copy from.
            if (project.ProvisioningRunbookId is null)
            {
                throw new DomainException("Unable to retry provisioning as the project does not have a provisioning runbook configured");
            }

            // With no previous run, the ref is inferred: the newest deployment of this project to
            // this environment, ordered by Created, points to a release whose GitRef is used.
            if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true })
            {
                var mostRecentDeploymentToEnvironment = await deploymentStore.Query()
                                                                     .Where(d => d.ProjectId == project.Id.ToProjectId() &&
                                                                                d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId())
                                                                     .OrderByDescending(d => d.Created)
                                                                     .FirstOrDefaultAsync(cancellationToken);

                if (mostRecentDeploymentToEnvironment is null)
                {
                    throw new DomainException("Unable to determine Git reference for provisioning runbook. No previous deployments to the environment were found.");
                }

                // Only the GitRef column is selected from the release; a release without one is
                // rejected below instead of falling back to another ref.
                var gitRef = await releaseStore.Query().Where(r => r.Id == mostRecentDeploymentToEnvironment.ReleaseId)
                                         .Select(r => r.GitRef)
                                         .FirstAsync(cancellationToken);

                if (gitRef is null)
                {
                    throw new DomainException("Unable to determine Git reference for provisioning runbook. The release most recently deployed to the environment does not have a Git reference.");
                }

                return new RunbookGitId(project.Id.ToProjectId(), gitRef.ToGitRef(), project.ProvisioningRunbookId.Value);
            }

            // Runbooks kept in the database need no ref.
            return new RunbookDatabaseId(project.ProvisioningRunbookId.Value);
        }

        /// <summary>
        /// A non-null gitRef picks the Git path and a null one picks the database path. The ref
        /// string is parsed back into a GitRef with ToGitRef.
        /// </summary>
        private async Task<RunbookRun?> RunProvisioningRunbook(Project project,
                                                               EphemeralDeploymentEnvironment environment,
                                                               RunbookId runbookId,
                                                               string? gitRef,
                                                               CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity($"{nameof(ProvisionEphemeralEnvironmentService)}.{nameof(RunProvisioningRunbook)}", ActivityKind.Internal);

            activity?.AddTag("octopus.project_id", project.Id);
            activity?.AddTag("octopus.environment_id", environment.Id);
            activity?.AddTag("octopus.runbook_id", runbookId.Value);
            // "None" keeps the tag present even for database runbooks.
            activity?.AddTag("octopus.git_ref", gitRef ?? "None");

            RunbookRun runbookRun;
            if (gitRef is not null)
            {
                runbookRun = await RunProvisioningGitRunbook(project, environment, runbookId, gitRef.ToGitRef(), cancellationToken);
            }
            else
            {
                runbookRun = await RunProvisioningDatabaseRunbook(environment, runbookId, cancellationToken);
            }

            activity?.AddTag("octopus.runbook_run_id", runbookRun.Id);
            return runbookRun;
        }

        /// <summary>
        /// Requests exactly one run, for this environment only. It passes null and empty package
        /// and Git resource selections, and returns the first run from the result.
        /// </summary>
        private async Task<RunbookRun> RunProvisioningGitRunbook(Project project,
                                                                 EphemeralDeploymentEnvironment environment,
                                                                 RunbookId runbookId,
                                                                 CalvaDor.MessageContracts.Git.GitRef gitRef,
                                                                 CancellationToken cancellationToken)
        {
            var runbookGitId = new RunbookGitId(project.Id.ToProjectId(), gitRef, runbookId.Value);
            var runbookRunRequest = new RunGitRunbookRun(environment.Id.ToDeploymentEnvironmentId());

            // First throws if the service returns no runs, so an empty result surfaces as an
            // exception to the caller.
            return (await runGitRunbookService.RunGitRunbooks(runbookGitId, project, new[] { runbookRunRequest }, null, Array.Empty<Octopus.Core.Resources.SelectedPackage>(), Array.Empty<SelectedGitResource>(), cancellationToken)).First();
        }

        private async Task<RunbookRun> RunProvisioningDatabaseRunbook(EphemeralDeploymentEnvironment environment,
                                                                      RunbookId runbookId,
                                                                      CancellationToken cancellationToken)
        {
            // The runbook document is loaded so its PublishedRunbookSnapshotId can be passed on;
            // the run uses the published snapshot and not the latest draft.
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookId.Value), cancellationToken);

            // One environment id is passed, and Single makes the call fail unless exactly one run
            // comes back.
            return (await runbookRunCreator.Create(runbook.Id,
                                                   new[] { environment.Id.ToDeploymentEnvironmentId() },
                                                   cancellationToken,
                                                   runbookSnapshotNameOrId: runbook.PublishedRunbookSnapshotId)).Single();
        }

        /// <summary>
        /// Maps the per-project status to whether a first-attempt provisioning may start. For
        /// example, Deprovisioned returns true so a torn-down project can be provisioned again,
        /// while ProvisioningFailed returns false. Any status outside the listed ones is logged and
        /// refused.
        /// </summary>
        private bool EnvironmentCanBeProvisioned(EphemeralDeploymentEnvironment environment, Project project)
        {
            switch (environment.GetProvisioningStatusForProject(project))
            {
                case EphemeralEnvironmentProjectStatus.Provisioned:
                    logger.Verbose("Ephemeral environment {EnvironmentName} is already provisioned", environment.Name);
                    return false;

                case EphemeralEnvironmentProjectStatus.Provisioning:
                    logger.Verbose("Ephemeral environment {EnvironmentName} is currently being provisioned", environment.Name);
                    return false;

                case EphemeralEnvironmentProjectStatus.ProvisioningFailed:
                    logger.Verbose("Ephemeral environment {EnvironmentName} has previously failed to provision", environment.Name);
                    return false;

                case EphemeralEnvironmentProjectStatus.NotProvisioned:
                case EphemeralEnvironmentProjectStatus.Deprovisioned:
                    return true;

                default:
                    logger.Verbose("Ephemeral environment {EnvironmentName} is in an unknown state", environment.Name);
                    return false;
            }
        }
    }
}
