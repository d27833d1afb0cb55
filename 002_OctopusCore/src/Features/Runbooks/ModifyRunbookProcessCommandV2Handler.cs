/*
 * Handles the two V2 commands that modify a runbook process: one for processes stored in the
 * database and one for processes kept in a project's Git repository. Each Handle method loads the
 * project, applies the route guard for its storage kind, and builds matching process and runbook
 * identifiers. The Git path also resolves the ref and sets a commit message first. Both then call
 * HandlerInternal, which checks ownership, frozen state and version, applies and validates the
 * update, saves the process and maps it back to a resource that each handler wraps in its own
 * response type.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Runbooks
{
    public class ModifyRunbookProcessCommandV2Handler : IHandleCommand<ModifyRunbookProcessInDatabaseCommandV2, ModifyRunbookProcessInDatabaseResponseV2>,
        IHandleCommand<ModifyRunbookProcessInGitCommandV2, ModifyRunbookProcessInGitResponseV2>
    {
        /// <summary>
        /// Mutable stores are needed because the process is written back. The runbook, feed and
        /// project stores are only read here.
        /// </summary>
        readonly IRunbookProcessUpdaterAndValidator runbookProcessUpdaterAndValidator;
        readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IDocumentStore<Feed, string> feedDocumentStore;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly ICreateRunbookProcessV2ResourceFromRunbookProcess resourceCreator;
        readonly IGitTransactionMetadata gitTransactionMetadata;

        public ModifyRunbookProcessCommandV2Handler(IRunbookProcessUpdaterAndValidator runbookProcessUpdaterAndValidator,
            IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IDocumentStore<Feed, string> feedDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore,
            IGitRefResolver gitRefResolver,
            ICreateRunbookProcessV2ResourceFromRunbookProcess resourceCreator,
            IGitTransactionMetadata gitTransactionMetadata)
        {
            this.runbookProcessUpdaterAndValidator = runbookProcessUpdaterAndValidator;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.resourceCreator = resourceCreator;
            this.gitTransactionMetadata = gitTransactionMetadata;
        }

        public async Task<ModifyRunbookProcessInDatabaseResponseV2> Handle(ModifyRunbookProcessInDatabaseCommandV2 command, CancellationToken cancellationToken)
        {
            // The database route uses the opposite guard to the Git route below, so each project
            // is served by only one of the two handlers.
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // The command's Id is treated as a database process id. The runbook id is then taken
            // from the loaded process rather than from the command.
            var id = new RunbookProcessDatabaseId(command.Id);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(id, cancellationToken);
            var runbookId = new RunbookDatabaseId(runbookProcess.RunbookId);

            return new ModifyRunbookProcessInDatabaseResponseV2(
                await HandlerInternal(runbookProcess, runbookId, command, new DatabaseProjectReference(project), cancellationToken)
            );
        }

        public async Task<ModifyRunbookProcessInGitResponseV2> Handle(ModifyRunbookProcessInGitCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
            
            // The command's ref is resolved once, and the resolved value keys both the process
            // lookup and the runbook lookup.
            var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
            // The commit message is recorded before anything is loaded or written. When the
            // command has no ChangeDescription, the fixed text is used.
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription ?? "Update runbook process");
            
            var id = new RunbookProcessGitId(command.ProjectId, gitRef, command.Id);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(id, cancellationToken);
            var runbookId = new RunbookGitId(command.ProjectId, gitRef, command.Id);

            return new ModifyRunbookProcessInGitResponseV2(
                await HandlerInternal(runbookProcess, runbookId, command, new GitProjectReference(project, gitRef), cancellationToken)
            );
        }

        /// <summary>
        /// Both command types are passed in as RunbookProcessV2Resource, so this shared path sees
        /// only resource fields plus the identifiers and project reference built by the callers.
        /// </summary>
        async Task<RunbookProcessV2Resource> HandlerInternal(RunbookProcess runbookProcess, RunbookIdentifier runbookId, RunbookProcessV2Resource command, ProjectReference projectReference, CancellationToken cancellationToken)
        {
            // A process that belongs to a different project than the one in the route is reported
            // as not found, so it is never modified through another project's route.
            if (runbookProcess.ProjectId.Value != projectReference.Project.Id)
            {
                throw new EntityNotFoundException()
                    .WithEntityType<Project>()
                    .WithEntityId<ProjectId>(command.ProjectId)
                    .WithEntityType<RunbookProcess>();
            }

            // This runs before the frozen and version checks, with the stored process and the feed
            // store available to it.
            ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(command, runbookProcess, feedDocumentStore);

            if (runbookProcess.IsFrozen)
            {
                throw new DomainException("You cannot modify this process because it is frozen. You'll need to create a new process instead.");
            }

            // For example, a user opens the editor at Version 3 and someone else saves, making the
            // stored Version 4. The user's save still carries 3, so it is rejected here.
            if (runbookProcess.Version != command.Version)
            {
                // Occurs when:
                //  1. Editing a process was first started by the user (Edit button was clicked)
                //  2. The process was edited (and saved) elsewhere
                //  3. The user clicked "Save" on the edit page
                // We then throw to not lose the other person's changes
                throw new DomainException("Changes to this process could not be saved, because another user has made changes to the process between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
            }
            
            var runbook = await runbookDocumentStore.GetAsync(runbookId, cancellationToken);
            // The updater applies the command to the loaded process in memory and returns a
            // FluentValidation result.
            var result = await runbookProcessUpdaterAndValidator.UpdateAndValidate(runbookProcess, command, projectReference, runbook, cancellationToken);
            if (!result.IsValid)
            {
                // Throwing here happens before Update, so an invalid change is never persisted
                // even though the in-memory process was already changed.
                throw new DomainValidationException(result);
            }

            await runbookProcessDocumentStore.Update(runbookProcess, cancellationToken);
            // The resource is built from the process as saved, not echoed from the command.
            return resourceCreator.Create(runbookProcess);
        }
    }
}
