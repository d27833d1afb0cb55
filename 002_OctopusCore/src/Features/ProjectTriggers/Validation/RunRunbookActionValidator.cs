/*
 * Checks the run-runbook action of a trigger command, which must give exactly one of a single
 * runbook id or a set of runbook tags. Tags are rewritten in place to canonical tag ids through
 * the tag mapper, so later steps see ids rather than names. A runbook id is checked against the
 * project: when the project keeps its runbooks in Git, the runbook is looked up on the default
 * branch; otherwise the database runbook must belong to the trigger's project. Commands with other
 * action types pass unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProjectTriggers.Validation
{
    public class RunRunbookActionValidator : TriggerCommandValidator
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public RunRunbookActionValidator(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            ICanonicalTagNameMapper canonicalTagNameMapper
        )
        {
            this.projectStore = projectStore;
            this.runbookStore = runbookStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public override async Task Validate(IProjectTriggerCommand command, CancellationToken ct)
        {
            // Only RunRunbookActionResource actions are checked; any other action returns without
            // effect.
            if (command.Action is RunRunbookActionResource action)
            {
                bool hasRunbookId = !action.RunbookId.IsNullOrEmpty();
                var hasRunbookTags = action.RunbookTags != null && action.RunbookTags.Any();

                // For example, an empty RunbookId with null or empty RunbookTags throws the first
                // error, and a RunbookId set together with any tags throws the second, so past
                // this point exactly one of the two is present.
                if (!hasRunbookId && !hasRunbookTags)
                {
                    throw new DomainException("Please select a runbook to run or provide runbook tags.");
                }

                if (hasRunbookId && hasRunbookTags)
                {
                    throw new DomainException("Please specify either a runbook or runbook tags, but not both.");
                }

                if (hasRunbookTags && action.RunbookTags != null)
                {
                    // Convert any tag names to their canonical tag IDs
                    var convertedTags = action.RunbookTags
                        .Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value).ToTagCanonicalId().Value)
                        .ToList();

                    // ToList finishes converting into a separate list before Clear runs, so an
                    // exception from the mapper leaves the original tags in place; after a
                    // success, the command's own action holds canonical ids.
                    action.RunbookTags.Clear();
                    action.RunbookTags.AddRange(convertedTags.Select(t => t.ToTagCanonicalIdOrName()));
                }

                // Validate single runbook if RunbookId is present
                if (hasRunbookId)
                {
                    // The project is read with all permissions. SharedValidator runs earlier in
                    // TriggerCommandValidationRunner and rejects a missing project before this
                    // GetAsync is reached.
                    var project = await projectStore.AsUserWithAllPermissions().GetAsync(command.ProjectId.Value, ct);

                    // The Git path is taken only when the project uses Git persistence and its
                    // conversion state says runbooks are in Git; every other project, including a
                    // Git project whose runbooks are not in Git, goes to the database check.
                    if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } gitPersistenceSettings)
                    {
                        await ValidateGitRunbook(project, gitPersistenceSettings, action, ct);
                    }
                    else
                    {
                        await ValidateDatabaseRunbook(project, command, action, ct);
                    }
                }
            }
        }

        public async Task ValidateDatabaseRunbook(Project project, IProjectTriggerCommand command,
            RunRunbookActionResource action, CancellationToken cancellationToken)
        {
            // The runbook is loaded by its database id, and its ProjectId is compared with the
            // trigger's project; a mismatch throws, naming both project ids, the trigger and the
            // runbook.
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(action.RunbookId), cancellationToken);
            if (project.Id.ToProjectId() != runbook.ProjectId)
            {
                throw new DomainException(
                    $"Project Id ({project.Id}) of trigger ({command.Name}) does not match project Id ({runbook.ProjectId}) of the Runbook ({runbook.Name})");
            }
        }

        public async Task ValidateGitRunbook(Project project, GitPersistenceSettings gitPersistenceSettings,
            RunRunbookActionResource action, CancellationToken cancellationToken)
        {
            // Only the project's default branch is consulted, and the check here consists of
            // looking up the runbook by project, branch and runbook id.
            var branch = gitPersistenceSettings.DefaultBranch;
            var runbook = await runbookStore.GetAsync(new RunbookGitId(project.Id.ToProjectId(), branch, action.RunbookId), cancellationToken);
        }
    }
}
