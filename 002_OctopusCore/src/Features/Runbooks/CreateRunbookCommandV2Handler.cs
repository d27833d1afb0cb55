/*
 * Creates a runbook for a project through one of two command routes. The database route saves the
 * runbook and also creates its runbook process. The Git route saves the runbook on a resolved Git
 * ref and creates no process. Both routes load the project, choose or generate a slug, build the
 * model with MapCommandToModel, save it and send a telemetry event. In the database route the
 * runbook must be saved before CreateRunbookProcess runs, because that method calls Update on the
 * stored runbook to record the new process ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Runbooks.Telemetry;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Core.Spaces;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Runbooks
{
    public class CreateRunbookCommandV2Handler(
        Lazy<ISpecificSpacePartition> spacePartition,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IRunbookSlugSetter runbookSlugSetter,
        IGitRefResolver resolver,
        IGitTransactionMetadata gitTransactionMetadata,
        IRunbookTelemetryService runbookTelemetryService,
        ITagAssignmentValidator tagAssignmentValidator)
        : IHandleCommand<CreateRunbookInDatabaseCommandV2, CreateRunbookInDatabaseResponseV2>,
          IHandleCommand<CreateRunbookInGitCommandV2, CreateRunbookInGitResponseV2>
    {
        /// <summary>
        /// Database route. The project guard runs first, so if it throws, no ID is allocated and
        /// nothing is stored.
        /// </summary>
        public async Task<CreateRunbookInDatabaseResponseV2> Handle(CreateRunbookInDatabaseCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // A null, empty or whitespace slug is replaced by one generated from the name for this
            // project. A supplied slug is used as given, with none of the length check the Git
            // route applies.
            var slug = command.Slug.NullIfNullOrWhitespace() ?? await runbookSlugSetter.GetSlug(new DatabaseProjectReference(project), command.Name, cancellationToken);

            var runbookId = await runbookStore.AllocateId(cancellationToken);
            var newRunbook = MapCommandToModel(command, runbookId, slug, cancellationToken);

            // Add must come before CreateRunbookProcess, because that method calls Update on this
            // same runbook after it saves the process.
            await runbookStore.Add(newRunbook, cancellationToken);
            await CreateRunbookProcess(newRunbook, cancellationToken);
            await runbookTelemetryService.SendRunbookCreatedEvent(project, newRunbook, cancellationToken);

            return new CreateRunbookInDatabaseResponseV2(newRunbook.ProjectId, newRunbook.Id.ToLegacyStringId().ToRunbookId(), newRunbook.Name, newRunbook.Slug);
        }

        /// <summary>
        /// Git route. No runbook process is created here, and the response also carries the
        /// canonical name of the resolved ref.
        /// </summary>
        public async Task<CreateRunbookInGitResponseV2> Handle(CreateRunbookInGitCommandV2 command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

            var resolvedGitRef = await resolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
            // When the description is blank, the commit message falls back to the name: a runbook
            // named Backup gives "Create runbook: Backup".
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace() ?? $"Create runbook: {command.Name}");

            var slug = command.Slug.NullIfNullOrWhitespace() ?? await runbookSlugSetter.GetSlug(new GitProjectReference(project, resolvedGitRef), command.Name, cancellationToken);

            // A slug of exactly 50 characters passes. A 51-character slug throws DomainException
            // before anything is stored.
            const int gitRunbookSlugMaxLength = 50;
            if (slug.Length > gitRunbookSlugMaxLength)
                throw new DomainException($"The slug '{slug}' is too long. Slugs must be less than or equal to {gitRunbookSlugMaxLength} characters.");

            // In Git the runbook's identity is the project, the resolved ref and the slug
            // together, so the slug must be settled before the ID exists.
            var runbookId = new RunbookGitId(command.ProjectId, resolvedGitRef, slug);
            var newRunbook = MapCommandToModel(command, runbookId, slug, cancellationToken);

            await runbookStore.Add(newRunbook, cancellationToken);
            await runbookTelemetryService.SendRunbookCreatedEvent(project, newRunbook, cancellationToken);
            return new CreateRunbookInGitResponseV2(newRunbook.ProjectId, newRunbook.Id.ToLegacyStringId().ToRunbookId(), newRunbook.Name, newRunbook.Slug, resolvedGitRef.ToCanonicalName());
        }

        /// <summary>
        /// Only valid for database runbooks. The process ID is derived from the runbook's own ID
        /// through GetIdForOwner, so each runbook ID yields one process ID.
        /// </summary>
        private async Task CreateRunbookProcess(Runbook runbook, CancellationToken cancellationToken)
        {
            if (runbook.Id is not RunbookDatabaseId)
                throw new InvalidOperationException("Runbook must be a database Runbook to automatically create a Runbook Process");

            var runbookProcessId = new RunbookProcessDatabaseId(RunbookProcess.GetIdForOwner(runbook.Id.ToLegacyStringId().ToRunbookId()));

            // The lazy space partition is only read here, so it is only resolved on the database
            // route.
            var runbookProcess = new RunbookProcess(runbookProcessId, spacePartition.Value.SpaceId)
            {
                ProjectId = runbook.ProjectId,
                OwnerId = runbook.Id.ToLegacyStringId()
            };
            await runbookProcessStore.Add(runbookProcess, cancellationToken);

            runbook.ChangeRunbookProcessId(runbookProcess.Id.ToLegacyStringId());
            await runbookStore.Update(runbook, cancellationToken);
        }

        /// <summary>
        /// Shared by both routes. The runbookId is also stamped on each tag, so the tags refer to
        /// the same identity as the runbook.
        /// </summary>
        private Runbook MapCommandToModel(ICreateRunbookCommandV2 command, RunbookIdentifier runbookId, string? slug, CancellationToken cancellationToken)
        {
            // A missing environment scope becomes the model enum's default value, converted
            // through its name string. A missing multi-tenancy mode becomes its default, and a
            // missing guided failure mode becomes On.
            var runbook = new Runbook(runbookId, command.SpaceId, command.ProjectId, command.Name, slug, command.EnvironmentScope?.ToString().ToEnum<Octopus.Core.Model.Projects.RunbookEnvironmentScope>() ?? default, command.MultiTenancyMode.GetValueOrDefault(), command.DefaultGuidedFailureMode.GetValueOrDefault(GuidedFailureMode.On));
            runbook.ChangeDescription(command.Description);

            // Optional settings are changed only when supplied, so the constructor's values stay
            // otherwise. A non-null environment list replaces the existing one wholesale rather
            // than being merged.
            if (command.ForcePackageDownload != null)
                runbook.ChangeForcePackageDownload(command.ForcePackageDownload.Value);

            if (command.Environments != null)
                runbook.Environments.ReplaceAll(command.Environments);

            // When the command has no retention policy, DefaultRunbookRetentionPolicy is used.
            runbook.ChangeRunRetentionPolicy(command.RunRetentionPolicy?.ToRunbookRetentionPolicyModel() ?? new DefaultRunbookRetentionPolicy());
            runbook.ChangeConnectivityPolicy(command.ConnectivityPolicy);

            // Tag assignments are validated against the runbook tag-set scope and converted before
            // each one is wrapped as a RunbookTag.
            var tags = tagAssignmentValidator.ValidateAndConvertTagAssignments(command.RunbookTags.ToList(), TagSetScopes.Runbook);
            var runbookTags = new List<RunbookTag>();
            foreach (var tag in tags)
                runbookTags.Add(new RunbookTag(runbookId, tag));
            runbook.ChangeTags(runbookTags.ToArray());

            return runbook;
        }
    }
}
