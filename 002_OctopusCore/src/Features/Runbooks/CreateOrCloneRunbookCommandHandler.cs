/*
 * Handles a command that either creates a runbook or clones an existing one, writing the runbook,
 * its process and any cloned triggers to the document stores. Both paths start from
 * MapCommandToModel, which allocates an id and builds the runbook from the command. The create
 * path stores that runbook and adds a process only when the command did not name one. The clone
 * path copies the source runbook's serialized members onto the new runbook, then gives it a fresh
 * process holding duplicated steps and copies each trigger that runs the source runbook. Each
 * helper stores or updates the runbook, so they must run in the order shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.TagSets;
using GuidedFailureMode = Octopus.Core.Model.Projects.GuidedFailureMode;

namespace Octopus.Core.Features.Runbooks
{
    /// <summary>
    /// Returns the stored runbook as a resource. On the clone path, the new runbook has its own id,
    /// slug, process and triggers.
    /// </summary>
    public class CreateOrCloneRunbookCommandHandler : IHandleCommand<CreateOrCloneRunbookInDatabaseCommand, CreateOrCloneRunbookInDatabaseResponse>
    {
        private readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        private readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        private readonly IDocumentStore<ProjectTrigger, string> projectTriggerStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
        /// <summary>
        /// The partition is only resolved when a process is created, where its SpaceId becomes the
        /// new process's space.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly ICloner cloner;
        private readonly ISlugProvider<Runbook, RunbookIdentifier> runbookSlugProvider;
        private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
        private readonly ITagAssignmentValidator tagAssignmentValidator;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateOrCloneRunbookCommandHandler(IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
                                                  IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
                                                  IDocumentStore<ProjectTrigger, string> projectTriggerStore,
                                                  IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
                                                  Lazy<ISpecificSpacePartition> spacePartition,
                                                  ICloner cloner,
                                                  ISlugProvider<Runbook, RunbookIdentifier> runbookSlugProvider,
                                                  ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
                                                  ITagAssignmentValidator tagAssignmentValidator,
                                                  ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookStore = runbookStore;
            this.runbookProcessStore = runbookProcessStore;
            this.projectTriggerStore = projectTriggerStore;
            this.projectStore = projectStore;
            this.spacePartition = spacePartition;
            this.cloner = cloner;
            this.runbookSlugProvider = runbookSlugProvider;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
            this.tagAssignmentValidator = tagAssignmentValidator;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        /// <summary>
        /// Loads the project and runs the runbooks-in-git check on it before anything is written. A
        /// null Clone selects creation; any other value is taken as the database id of the runbook
        /// to copy.
        /// </summary>
        public async Task<CreateOrCloneRunbookInDatabaseResponse> Handle(CreateOrCloneRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            (await projectStore.GetAsync(command.ProjectId.Value, cancellationToken)).ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            RunbookResource response;

            if (command.Clone == null)
            {
                response = await CreateNewRunbook(command, cancellationToken);
            }
            else
            {
                response = await CloneExistingRunbook(command, cancellationToken);
            }

            return new CreateOrCloneRunbookInDatabaseResponse(response);
        }

        /// <summary>
        /// Creates a new runbook & associated process
        /// </summary>
        private async Task<RunbookResource> CreateNewRunbook(ICreateOrCloneRunbookCommand command, CancellationToken cancellationToken)
        {
            var newRunbook = await MapCommandToModel(command, cancellationToken);

            await runbookStore.Add(newRunbook, cancellationToken);

            await CreateRunbookProcessIfOneDoesNotExist(newRunbook, cancellationToken);

            return newRunbook.ToRunbookResource(canonicalTagNameMapper);
        }

        /// <summary>
        /// Clones an existing runbook & associated process
        /// </summary>
        async Task<RunbookResource> CloneExistingRunbook(ICreateOrCloneRunbookCommand command, CancellationToken cancellationToken)
        {
            var newRunbook = await MapCommandToModel(command, cancellationToken);

            // Only the source runbook goes through the update access check, so a caller who cannot
            // update it cannot clone it.
            var runbookToClone = await runbookStore.GetAsync(new RunbookDatabaseId(command.Clone.Value), cancellationToken);
            (await runbookStore.GetQueryExecutorAsync(cancellationToken)).GetAccessChecker<Runbook>().AssertCanUpdate(runbookToClone);

            // CloneRunbook adds the runbook to the store, and later steps call Update on it, so
            // this must come first.
            await CloneRunbook(runbookToClone, newRunbook, command, cancellationToken);

            await CloneRunbookProcess(newRunbook, runbookToClone, cancellationToken);

            await CloneAssociatedTriggers(runbookToClone, newRunbook, cancellationToken);

            return newRunbook.ToRunbookResource(canonicalTagNameMapper);
        }

        /// <summary>
        /// Ensure we always have a runbook process for Octopus UI runbooks
        /// </summary>
        private async Task CreateRunbookProcessIfOneDoesNotExist(Runbook model, CancellationToken cancellationToken)
        {
            // A process id supplied by the command is kept as is, and no process document is
            // created for it.
            if (!string.IsNullOrWhiteSpace(model.RunbookProcessId))
            {
                return;
            }

            // The process id comes from the owning runbook's id through GetIdForOwner, so each
            // runbook gets one predictable process id. The runbook is then updated so it points at
            // the new process.
            var runbookProcess = new RunbookProcess(new RunbookProcessDatabaseId(RunbookProcess.GetIdForOwner(model.Id.ToLegacyStringId().ToRunbookId())), spacePartition.Value.SpaceId)
            {
                ProjectId = model.ProjectId,
                OwnerId = model.Id.ToLegacyStringId()
            };

            await runbookProcessStore.Add(runbookProcess, cancellationToken);
            model.ChangeRunbookProcessId(runbookProcess.Id.ToLegacyStringId());
            await runbookStore.Update(model, cancellationToken);
        }

        /// <summary>
        /// Clone runbook, setting identity as well as certain properties that we always want to be unique to new runbook
        /// </summary>
        private async Task CloneRunbook(Runbook runbookToClone, Runbook newRunbook, ICreateOrCloneRunbookCommand command, CancellationToken cancellationToken)
        {
            // In the serialized source, the identity fields are replaced with the new runbook's
            // values. The snapshot id is cleared so the copy starts unpublished.
            var clonedObject = cloner.CloneToJObject(runbookToClone);
            clonedObject["Id"] = JObject.FromObject(newRunbook.Id);
            clonedObject["Slug"] = newRunbook.Slug;
            clonedObject["RunbookProcessId"] = newRunbook.RunbookProcessId;
            clonedObject["PublishedRunbookSnapshotId"] = null;
            clonedObject.Remove("Tags"); // The cloned Tags are not used; tags come from the command or are copied below.

            // PopulateObject writes the source's remaining members onto newRunbook, including
            // private ones through the resolver. Source values therefore replace most values
            // mapped from the command, apart from the keys set or removed above.
            JsonConvert.PopulateObject(clonedObject.ToString(), newRunbook, new JsonSerializerSettings
            {
                ContractResolver = new PrivateMemberContractResolver()
            });

            // Name and description are applied again after populating, because the copied source
            // values would otherwise replace the ones in the command.
            newRunbook.ChangeName(command.Name);
            newRunbook.ChangeDescription(command.Description);
            // Tags given in the command, already set by MapCommandToModel, take precedence. Only
            // when the command has none are the source's tags copied, each re-pointed at the new
            // runbook id. If neither has tags, the runbook has none.
            if (!command.RunbookTags.Any() && runbookToClone.Tags.Any())
            {
                var clonedRunbookTags = runbookToClone.Tags.Select(tag => tag with { RunbookId = newRunbook.Id }).ToArray();
                newRunbook.ChangeTags(clonedRunbookTags);
            }

            await runbookStore.Add(newRunbook, cancellationToken);
        }

        /// <summary>
        /// Clone runbook process, clears out process template usage since we don't currently support copying these
        /// Throws exception if process templates are used and we don't support it (Enterprise feature)
        /// </summary>
        private async Task CloneRunbookProcess(Runbook newRunbook, Runbook runbookToClone, CancellationToken cancellationToken)
        {
            // The source process is loaded from the source runbook's RunbookProcessId, so that id
            // must refer to an existing process.
            var runbookProcessToClone = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(runbookToClone.RunbookProcessId), cancellationToken);

            // Cloning is refused when the source process uses process templates and the license
            // check does not allow them.
            if (!processTemplatesLicenseChecker.CanUseProcessTemplates() && runbookProcessToClone.ProcessTemplateUsages.Any())
                throw new DomainException("You can't clone a runbook that has process templates in the process. Process Templates are only available on the Enterprise tier — contact sales@vendor.example to learn more.");

            // A new empty process is always created here, replacing any process id the command
            // supplied. The process is then read back from the store before steps are added.
            await CreateEmptyRunbookProcess(newRunbook, cancellationToken);
            var newRunbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(newRunbook.RunbookProcessId), cancellationToken);
            // Each V1 step of the source is added as a duplicate; the steps are not shared with
            // the source process. Process template usages are not carried over, because only steps
            // are added to the empty process.
            newRunbookProcess.AddSteps(runbookProcessToClone.GetV1Steps().Select(s => s.Duplicate(true)));
            newRunbookProcess.RunbookId = newRunbook.Id.ToLegacyStringId();
            await runbookProcessStore.Update(newRunbookProcess, cancellationToken);
        }

        /// <summary>
        /// Find all the project triggers with its run action linked to the runbook to clone,
        /// clone the triggers, and change the run action to links the cloned runbook.
        /// </summary>
        private async Task CloneAssociatedTriggers(Runbook runbookToClone, Runbook newRunbook, CancellationToken cancellationToken)
        {
            // Finds every trigger whose RunbookId is the source runbook's legacy string id. With
            // no matches, no trigger is added, but the runbook is still updated.
            var associatedProjectTriggers = await projectTriggerStore
                .Query()
                .Where(trigger => trigger.RunbookId == runbookToClone.Id.ToLegacyStringId())
                .ToListAsync(cancellationToken);

            foreach (var projectTrigger in associatedProjectTriggers)
            {
                var cloned = await CloneTrigger(projectTrigger, newRunbook, cancellationToken);
                await projectTriggerStore.Add(cloned, cancellationToken);
            }

            await runbookStore.Update(newRunbook, cancellationToken);
        }

        private async ValueTask<ProjectTrigger> CloneTrigger(ProjectTrigger originalTrigger, Runbook clonedRunbook, CancellationToken cancellationToken)
        {
            // Each cloned trigger gets a newly allocated id, so it never replaces the original
            // trigger.
            var triggerId = (await projectTriggerStore.AllocateId(cancellationToken)).ToProjectTriggerId();
            var cloned = new ProjectTrigger(
                triggerId,
                originalTrigger.Name,
                originalTrigger.ProjectId,
                originalTrigger.SpaceId,
                originalTrigger.Filter,
                originalTrigger.Action,
                false,
                "");

            cloned.ChangeDescription(originalTrigger.Description);

            // The original trigger is serialized without its Id and populated onto the new
            // trigger. Its other members overwrite the constructor values, while the allocated id
            // is kept.
            var clonedObject = cloner.CloneToJObject(originalTrigger);
            clonedObject.Remove("Id");

            JsonConvert.PopulateObject(clonedObject.ToString(), cloned, cloner.Settings);

            // The runbook name is added to the copied trigger name, so a trigger "Nightly" cloned
            // for a runbook named "Cleanup copy" becomes "Nightly (Cleanup copy)".
            cloned.ChangeName($"{cloned.Name} ({clonedRunbook.Name})");

            // The action is pointed at the cloned runbook and keeps the original environment ids.
            // The cast throws InvalidCastException if the original action is not a
            // RunRunbookAction.
            cloned.ChangeAction(new RunRunbookAction(clonedRunbook.Id.ToLegacyStringId(), ((RunRunbookAction)originalTrigger.Action).EnvironmentIds));

            return cloned;
        }

        private async Task CreateEmptyRunbookProcess(Runbook newRunbook, CancellationToken cancellationToken)
        {
            // Does the same as the process creation in CreateRunbookProcessIfOneDoesNotExist, but
            // without the check for an existing process id. It updates the runbook in the store,
            // so the runbook must already have been added.
            var runbookProcess = new RunbookProcess(new RunbookProcessDatabaseId(RunbookProcess.GetIdForOwner(newRunbook.Id.ToLegacyStringId().ToRunbookId())), spacePartition.Value.SpaceId)
            {
                ProjectId = newRunbook.ProjectId,
                OwnerId = newRunbook.Id.ToLegacyStringId()
            };

            await runbookProcessStore.Add(runbookProcess, cancellationToken);
            newRunbook.ChangeRunbookProcessId(runbookProcess.Id.ToLegacyStringId());
            await runbookStore.Update(newRunbook, cancellationToken);
        }

        /// <summary>
        /// Map the create or clone runbook command to a model
        /// </summary>
        async Task<Runbook> MapCommandToModel(ICreateOrCloneRunbookCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated before anything is stored, and the tags built below use it. On
            // the clone path, this id becomes the new runbook's identity.
            var runbookId = await runbookStore.AllocateId(cancellationToken);
            // A slug given in the command is used as is. Otherwise it is derived from the name,
            // scoped to the project in the space.
            var slug = command.Slug ?? await runbookSlugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForProject<Runbook>(command.SpaceId, command.ProjectId), cancellationToken);

            // EnvironmentScope is converted from the command's enum to the model enum by its
            // string name; null gives the enum default. A missing MultiTenancyMode also gives the
            // default, and a missing guided failure mode gives Off.
            var model = new Runbook(runbookId,
                                    command.SpaceId,
                                    command.ProjectId,
                                    command.Name,
                                    slug,
                                    command.EnvironmentScope?.ToString().ToEnum<Model.Projects.RunbookEnvironmentScope>() ?? default,
                                    command.MultiTenancyMode ?? default,
                                    command.DefaultGuidedFailureMode ?? GuidedFailureMode.Off);

            // The process and snapshot ids are set only when the command supplies them; otherwise
            // the constructor's values stay.
            if (command.RunbookProcessId != null)
                model.ChangeRunbookProcessId(command.RunbookProcessId.Value);

            if (command.PublishedRunbookSnapshotId != null)
                model.ChangePublishedRunbookSnapshotId(command.PublishedRunbookSnapshotId.Value);

            model.ChangeDescription(command.Description);

            // A null Environments leaves the model's environments as they are, while a non-null
            // list, even an empty one, replaces them all.
            if (command.Environments is not null)
            {
                model.Environments.ReplaceAll(command.Environments);
            }

            // The retention policy and connectivity policy are always applied, with no null check
            // here.
            model.ChangeRunRetentionPolicy(command.RunRetentionPolicy.ToRunbookRetentionPolicyModel());

            model.ChangeConnectivityPolicy(command.ConnectivityPolicy);

            if (command.ForcePackageDownload.HasValue)
                model.ChangeForcePackageDownload(command.ForcePackageDownload.Value);

            // Tag assignments are validated against the runbook tag scope and converted before
            // use. Each result is wrapped in a RunbookTag bound to the allocated runbook id, and
            // an empty command list gives an empty tag array.
            var rawTags = tagAssignmentValidator.ValidateAndConvertTagAssignments(command.RunbookTags.ToList(), TagSetScopes.Runbook);
            List<RunbookTag> runbookTags = new List<RunbookTag>();

            foreach (var tag in rawTags)
                runbookTags.Add(new RunbookTag(runbookId, tag));

            model.ChangeTags(runbookTags.ToArray());

            return model;
        }
    }
}
