/*
 * Handles runbook edit commands for runbooks stored in the database and runbooks stored in Git
 * through one shared update path. Each Handle loads the project, rejects the call if the route
 * does not match where the project keeps its runbooks, builds the matching runbook identifier and
 * calls UpdateRunbook. UpdateRunbook loads the runbook and records a snapshot-published event when
 * the published snapshot changes. It then copies the command onto the model and checks that no
 * run-runbook trigger depends on an environment the new scope drops. Finally it stores the model
 * and returns it as a resource.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks
{
    public class ModifyRunbookCommandHandler : IHandleCommand<ModifyRunbookInDatabaseCommand, ModifyRunbookInDatabaseResponse>,
    IHandleCommand<ModifyRunbookInGitCommand, ModifyRunbookInGitResponse>
    {
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IDocumentStore<Model.Projects.Project, string> projectStore;
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore;
        readonly IDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentStore;
        readonly IRunbookService runbookService;
        readonly Model.Events.IEventStore eventStore;
        private readonly Octopus.Core.Git.IGitRefResolver gitRefResolver;
        private readonly IGitTransactionMetadata gitTransactionMetadata;
        private readonly ITagAssignmentValidator tagAssignmentValidator;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ModifyRunbookCommandHandler(IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<Model.Projects.Project, string> projectStore,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore,
            IDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> environmentStore,
            IRunbookService runbookService,
            Model.Events.IEventStore eventStore,
            Octopus.Core.Git.IGitRefResolver gitRefResolver,
            IGitTransactionMetadata gitTransactionMetadata,
            ITagAssignmentValidator tagAssignmentValidator,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookStore = runbookStore;
            this.projectStore = projectStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.projectTriggerStore = projectTriggerStore;
            this.environmentStore = environmentStore;
            this.runbookService = runbookService;
            this.eventStore = eventStore;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.tagAssignmentValidator = tagAssignmentValidator;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        /// <summary>
        /// Database route: if the project keeps its runbooks in Git,
        /// ThrowNonVersionControlledRouteErrorIfRunbooksInGit stops the call before the runbook is
        /// loaded.
        /// </summary>
        public async Task<ModifyRunbookInDatabaseResponse> Handle(ModifyRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
            var runbookResource = await UpdateRunbook(command, project, new RunbookDatabaseId(command.Id.Value), cancellationToken);
            return new ModifyRunbookInDatabaseResponse(runbookResource);
        }

        /// <summary>
        /// Git route: the reverse route check runs, then the command's GitRef is resolved into the
        /// ref placed in the RunbookGitId, so the runbook is read from and written to that ref.
        /// </summary>
        public async Task<ModifyRunbookInGitResponse> Handle(ModifyRunbookInGitCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
            var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
            // A null, empty or whitespace-only ChangeDescription falls back to the commit message
            // "Update runbook"; the message is set before UpdateRunbook writes the change.
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace() ?? "Update runbook");
            var runbookResource = await UpdateRunbook(command, project, new RunbookGitId(command.ProjectId, gitRef, command.Id.Value), cancellationToken);
            return new ModifyRunbookInGitResponse(runbookResource);
        }

        private async Task<RunbookResource> UpdateRunbook(IModifyRunbookCommand command, Model.Projects.Project project, RunbookIdentifier runbookIdentifier, CancellationToken cancellationToken)
        {
            var model = await runbookStore.GetAsync(runbookIdentifier, cancellationToken);
            // Must run before MapCommandToModel, because it compares the command's snapshot id
            // with the value the model still holds; after mapping the two would match and no event
            // would be written.
            await WriteSnapshotPublishedEventIfNecessary(command, model, project, cancellationToken);
            MapCommandToModel(command, model);
            // Runs on the already-mapped model so it sees the new environment scope and
            // environments; if it throws, runbookStore.Update is not reached.
            await EnsureContainsEnvironmentsUsedByProjectTriggers(model, cancellationToken);
            await runbookStore.Update(model, cancellationToken);
            return model.ToRunbookResource(canonicalTagNameMapper);
        }

        private async Task WriteSnapshotPublishedEventIfNecessary(IModifyRunbookCommand command, Runbook runbook, Model.Projects.Project project, CancellationToken cancellationToken)
        {
            // Projects whose runbooks live in Git never get a snapshot-published event from this
            // handler.
            if (project.PersistenceSettings.HasRunbooksInGit()) return;

            // An event is written only when the command names a snapshot that differs from the
            // current one; e.g. current "A" and command "B" loads snapshot B and stores its event,
            // while a null, empty or "A" value writes nothing.
            if (!command.PublishedRunbookSnapshotId.IsNullOrEmpty() && command.PublishedRunbookSnapshotId != runbook.PublishedRunbookSnapshotId)
            {
                var runbookSnapshot = await runbookSnapshotStore.GetAsync(command.PublishedRunbookSnapshotId, cancellationToken);
                var ev = RunbookSnapshotEventBuilder.BuildRunbookSnapshotPublishedEvent(runbookSnapshot.SpaceId, project, runbook, runbookSnapshot);
                await eventStore.StoreAsync(ev, cancellationToken);
            }
        }

        private async Task EnsureContainsEnvironmentsUsedByProjectTriggers(Runbook runbook, CancellationToken cancellationToken)
        {
            // A runbook scoped to all environments allows any environment a trigger names, so
            // there is nothing to check.
            if (runbook.EnvironmentScope == Model.Projects.RunbookEnvironmentScope.All) return;

            // Triggers are read with all permissions so the check covers every trigger for this
            // runbook, not only those the caller can see; ToList ends the store query before the
            // in-memory projection to actions.
            var triggers = projectTriggerStore.AsUserWithAllPermissions().Query()
                .Where(trigger => trigger.RunbookId == runbook.Id.ToLegacyStringId()).ToList().Select(trigger => trigger.Action);

            // Only run-runbook actions carry environment ids; OfType drops every other trigger
            // action.
            var triggerEnvironments = triggers.OfType<Model.Projects.ProjectTrigger.RunRunbookAction>()
                .SelectMany(action => action.EnvironmentIds).Distinct();

            var allowedEnvironments = (await runbookService.GetAllowedDeploymentEnvironments(runbook, cancellationToken, true))
                .Select(environment => environment.Id.ToDeploymentEnvironmentId());

            // Keeps the trigger environments the runbook no longer allows; e.g. triggers using
            // Env-1 and Env-2 against a runbook allowing only Env-1 leaves [Env-2], and the method
            // throws.
            var unreferencedEnvironments = triggerEnvironments.Except(allowedEnvironments).ToArray();

            if (unreferencedEnvironments.Any())
            {
                var project = await projectStore.AsUserWithAllPermissions().GetAsync(runbook.ProjectId.Value, cancellationToken);
                var envs = await environmentStore.AsUserWithAllPermissions().TryGetManyAsync(unreferencedEnvironments.Select(x => x.Value).ToArray(), cancellationToken);
                // When the lookup returns fewer environments than there are ids, the message lists
                // all the ids; otherwise it lists the environment names, comma-separated.
                var envNames = envs.Count != unreferencedEnvironments.Length ? string.Join(',', unreferencedEnvironments.Select(e => e.ToString())) : string.Join(',', envs.Select(env => env.Name));

                throw new DomainException($"Project Triggers for Project '{project.Name}' and Runbook '{runbook.Name}' exist that depend on the following environments: '{envNames}'. Please review your environment selection for this runbook.");
            }
        }

        /// <summary>
        /// Overwrites the runbook with the command's values; most fields are replaced even when the
        /// command leaves them unset, so a missing value becomes a default rather than keeping the
        /// stored one.
        /// </summary>
        private void MapCommandToModel(IModifyRunbookCommand source, Runbook target)
        {
            target.ChangeName(source.Name);
            target.ChangeProjectId(source.ProjectId);
            target.ChangeSpaceId(source.SpaceId);
            target.ChangeDescription(source.Description);
            target.ChangeMultiTenancyMode(source.MultiTenancyMode.GetValueOrDefault());
            target.ChangeDefaultGuidedFailureMode(source.DefaultGuidedFailureMode ?? GuidedFailureMode.Off);
            // The API scope enum is converted to the model enum by its name, so both must share
            // member names; null becomes All, which also skips the trigger check.
            target.ChangeEnvironmentScope(source.EnvironmentScope != null ? source.EnvironmentScope.Value.ToString().ToEnum<Model.Projects.RunbookEnvironmentScope>() : Model.Projects.RunbookEnvironmentScope.All);
            // These two fields and the slug are the only ones that keep their stored value when
            // the command leaves them null (or empty, for the slug).
            if (source.RunbookProcessId != null) target.ChangeRunbookProcessId(source.RunbookProcessId);
            if (source.PublishedRunbookSnapshotId != null) target.ChangePublishedRunbookSnapshotId(source.PublishedRunbookSnapshotId);
            target.Environments.ReplaceAll(source.Environments);
            target.ChangeRunRetentionPolicy(source.RunRetentionPolicy.ToRunbookRetentionPolicyModel());
            target.ChangeConnectivityPolicy(source.ConnectivityPolicy);
            target.ChangeForcePackageDownload(source.ForcePackageDownload);
            target.ChangeFailTargetDiscovery(source.FailTargetDiscovery);

            // Tag assignments are validated against the runbook tag-set scope and turned into tag
            // ids, each wrapped with the runbook's id; the result replaces the whole tag list, so
            // an empty input clears all tags.
            var tagIds = tagAssignmentValidator.ValidateAndConvertTagAssignments(source.RunbookTags.ToList(), TagSetScopes.Runbook);
            var tags = new List<RunbookTag>();
            foreach (var tagId in tagIds)
                tags.Add(new RunbookTag(target.Id, tagId));

            target.ChangeTags([.. tags]);

            // Update the slug if one is provided
            if (!string.IsNullOrEmpty(source.Slug))
            {
                target.ChangeSlug(source.Slug);
            }
        }
    }
}
