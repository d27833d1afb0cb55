/*
 * Moves the steps that use one action template onto a target template version, across deployment
 * and runbook processes. Validate and Update share one pipeline: load the requested processes,
 * either by database id or by git ref. Then pick the requested actions out of them along with each
 * action's project and channels, run every action through DeploymentActionUpdater against the
 * target version, and validate the results. Validate stops there and stores nothing. Update writes
 * the processes only when that pipeline returns Success, saving each deployment process and
 * publishing a change event for it, then saving each runbook process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Halibut.Util;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.ActionTemplates
{
    /// <summary>
    /// Stateless between calls: every Validate or Update reloads processes, projects, channels and
    /// template versions from the stores it was given.
    /// </summary>
    public class ActionTemplateActionsUpdater
    {
        /// <summary>
        /// Passed to BatchWithBlockSize in LoadChannels, so each channel query filters on at most a
        /// bounded block of project ids.
        /// </summary>
        private const int BatchBlockSize = 500;
        private readonly IMediator mediator;

        private readonly FluentValidation.IValidator<DeploymentAction> deploymentActionValidator;
        private readonly IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> processStore;
        private readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore;
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        private readonly IGitTransactionMetadata gitTransactionMetadata;
        private readonly ActionTemplateVersionFinder actionTemplateVersionFinder;

        public ActionTemplateActionsUpdater(
            IMediator mediator,
            IValidator<DeploymentAction> deploymentActionValidator,
            IReadOnlyDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> processStore,
            IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IGitTransactionMetadata gitTransactionMetadata,
            ActionTemplateVersionFinder actionTemplateVersionFinder)
        {
            this.mediator = mediator;
            this.deploymentActionValidator = deploymentActionValidator;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore;
            this.feedDocumentStore = feedDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.processStore = processStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.actionTemplateVersionFinder = actionTemplateVersionFinder;
        }

        /// <summary>
        /// Dry run: the loaded process lists are discarded, so the outcome and results match what
        /// Update would report without anything being saved.
        /// </summary>
        public async Task<(ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult)> Validate(
            ActionTemplateActionsUpdaterRequest input,
            ILogger log,
            CancellationToken cancellationToken)
        {
            // The two process lists are discarded with the discards; only the gathered actions are
            // passed on.
            var (_, _, actionsToUpdate) = await GetProcessesAndActionsToUpdate(input, cancellationToken);
            return await UpdateAndCheckActions(actionsToUpdate, input, log, cancellationToken);
        }

        public async Task<(ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult)> Update(
            ActionTemplateActionsUpdaterRequest input,
            ILogger log,
            CancellationToken cancellationToken)
        {
            // The processes are kept because the actions in actionsToUpdate are drawn from them,
            // and the processes are what get saved below.
            var (deploymentProcesses, runbookProcesses, actionsToUpdate) = await GetProcessesAndActionsToUpdate(input, cancellationToken);
            
            var (outcome, updateResult) = await UpdateAndCheckActions(actionsToUpdate, input, log, cancellationToken);
            // UpdateFailed, ValidationFailed and ManualMergeRequired all return here, so no
            // process is saved unless every action both updated and validated.
            if (outcome != ActionTemplateActionsUpdateOutcome.Success)
            {
                return (outcome, updateResult);
            }
            
            // Keyed by ProcessId, so two request entries with the same ProcessId and a git ref
            // make ToDictionary throw before anything is saved.
            var gitRefMap = input.ActionsToUpdate
                .Where(a => !string.IsNullOrWhiteSpace(a.GitRef))
                .ToDictionary(a => a.ProcessId, a => a.GitRef);
            
            foreach (var process in deploymentProcesses)
            {
                // GetProjectPath returns a ProjectPathWithGitRef only for a deployment process
                // whose id is in gitRefMap; database-stored processes get a plain project path.
                var projectPath = GetProjectPath(process.Id.ToLegacyStringId(), process.ProjectId, ProcessType.Deployment, gitRefMap);
                if (projectPath is ProjectPathWithGitRef)
                {
                    // Set just before the save of a version-controlled process, so that save
                    // carries this commit message.
                    gitTransactionMetadata.SetCommitMessage("Update step template version");
                }
                
                await processStore.Update(process, cancellationToken);
                // One event per saved deployment process; runbook processes below are saved
                // without an event.
                await mediator.Publish(new DeploymentProcessChangedEventV3(process.Id), cancellationToken);
            }

            foreach (var runbookProcess in runbookProcesses)
            {
                await runbookProcessDocumentStore.Update(runbookProcess, cancellationToken);
            }

            return (outcome, updateResult);
        }

        /// <summary>
        /// All updates run first. If any update fails, the whole call returns UpdateFailed.
        /// Otherwise each action is validated in order. When overrides were supplied, the first
        /// invalid action ends the call with ValidationFailed. Without overrides, every invalid
        /// action is collected as a manual merge. Example: three actions, the second invalid, no
        /// overrides, gives ManualMergeRequired with one entry and no Results.
        /// </summary>
        private async Task<(ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult)> UpdateAndCheckActions(
            List<DeploymentActionToUpdate> actionsToUpdate,
            ActionTemplateActionsUpdaterRequest input,
            ILogger log,
            CancellationToken cancellationToken)
        {
            var updateResults = await TryUpdateAllActions(input, actionsToUpdate, log, cancellationToken);
            
            // All is true on an empty array, so a request that matches no actions falls through to
            // Success with empty results.
            if (!updateResults.All(r => r.IsSuccess))
            {
                return UpdateFailedResult(updateResults);
            }

            var manualMergeRequiredResultResources = new List<ActionUpdateResultResource>();
            
            // Validates the same action objects that were passed to the updater, so the checks run
            // on the state the updater left them in.
            foreach (var action in actionsToUpdate.Select(x => x.Action))
            {
                var validationResult = await deploymentActionValidator.ValidateAsync(action, cancellationToken);
                if (validationResult.IsValid) continue;
                
                // Any supplied override makes a validation failure final instead of leaving it for
                // a manual merge.
                if (input.Overrides.Count > 0)
                {
                    return ValidationFailedResult(validationResult);
                }
                
                manualMergeRequiredResultResources.Add(CreateManualMergeRequiredResultResource(action, validationResult));
            }
            
            return manualMergeRequiredResultResources.Any()
                ? ManualMergeResult(manualMergeRequiredResultResources)
                : SuccessResult(updateResults);
        }

        /// <summary>
        /// Request entries are split by ProcessType; an entry with any other process type is
        /// ignored.
        /// </summary>
        private async Task<(List<DeploymentProcess> deploymentProcesses, List<RunbookProcess> runbookProcesses, List<DeploymentActionToUpdate>)> GetProcessesAndActionsToUpdate(ActionTemplateActionsUpdaterRequest input, CancellationToken cancellationToken)
        {
            var deploymentActions = input.ActionsToUpdate.Where(a => a.ProcessType == ProcessType.Deployment).ToList();
            var runbookActions = input.ActionsToUpdate.Where(a => a.ProcessType == ProcessType.Runbook).ToList();
            
            var deploymentProcesses = await GetDeploymentProcesses(deploymentActions, cancellationToken);
            var runbookProcesses = await GetRunbookProcesses(runbookActions, cancellationToken);
            var actionsToUpdate = await GetAllActionsToUpdate(deploymentProcesses, runbookProcesses, deploymentActions, runbookActions, cancellationToken);
            return (deploymentProcesses, runbookProcesses, actionsToUpdate);
        }

        private async Task<List<DeploymentProcess>> GetDeploymentProcesses(
            IReadOnlyCollection<ActionsUpdateProcessResource> deploymentActions,
            CancellationToken cancellationToken)
        {
            // Only entries with no GitRef are looked up by database id. A GitRef of only
            // whitespace is skipped here and is also not resolved below, because
            // GetVersionControlledProcess returns null for it.
            var databaseIds = deploymentActions
                .Where(a => string.IsNullOrEmpty(a.GitRef))
                .Select(a => a.ProcessId)
                .ToList();

            var processes = (await processStore.TryGetManyAsync(
                databaseIds.Select(id => new DeploymentProcessDatabaseId(id)).ToList(), cancellationToken)).ToList();
            
            foreach (var actionToUpdate in deploymentActions.Where(a => !string.IsNullOrEmpty(a.GitRef)))
            {
                var process = await GetVersionControlledProcess(actionToUpdate, cancellationToken);
                // A process that cannot be resolved, for example because no project references its
                // id, is left out silently rather than failing the request.
                if (process != null)
                {
                    processes.Add(process);
                }
            }
            
            return processes;
        }

        /// <summary>
        /// Resolves a git-stored deployment process. It finds the project whose DeploymentProcessId
        /// equals the requested ProcessId, then builds the git id from that project and the
        /// requested ref. It returns null for non-deployment entries, blank refs or an unknown
        /// process id.
        /// </summary>
        private async Task<DeploymentProcess> GetVersionControlledProcess(ActionsUpdateProcessResource actionToUpdate,
            CancellationToken cancellationToken)
        {
            if (actionToUpdate.ProcessType != ProcessType.Deployment || string.IsNullOrWhiteSpace(actionToUpdate.GitRef))
            {
                return null;
            }

            var project = projectDocumentStore.Query().FirstOrDefault(p =>
                p.DeploymentProcessId == actionToUpdate.ProcessId);

            if (project == null)
            {
                return null;
            }

            var projectId = project.Id.ToProjectId();
            var gitRef = actionToUpdate.GitRef.ToGitRef();

            var id = new DeploymentProcessGitId(projectId, gitRef);

            return await processStore.GetAsync(id, cancellationToken);
        }

        private async Task<List<RunbookProcess>> GetRunbookProcesses(
            IReadOnlyCollection<ActionsUpdateProcessResource> runbookActions,
            CancellationToken cancellationToken)
        {
            // Every runbook entry is turned into a database id here, including entries that also
            // carry a GitRef; those are additionally loaded by git id below.
            var databaseIds = runbookActions
                .Select(a => new RunbookProcessDatabaseId(a.ProcessId))
                .ToList();
            
            var processes = (await runbookProcessDocumentStore.TryGetManyAsync(databaseIds, cancellationToken)).ToList();

            processes.AddRange(await GetVersionControlledRunbooksProcess(runbookActions, cancellationToken));

            return processes;
        }

        private async Task<IReadOnlyList<RunbookProcess>> GetVersionControlledRunbooksProcess(
            IReadOnlyCollection<ActionsUpdateProcessResource> runbookActions,
            CancellationToken cancellationToken)
        {
            // Checked before any git lookup, so one runbook entry with a git ref but no ProjectId
            // makes the whole request throw.
            if (runbookActions.ToList()
                .Where(x => x.ProcessType == ProcessType.Runbook && !string.IsNullOrWhiteSpace(x.GitRef))
                .Any(x => string.IsNullOrWhiteSpace(x.ProjectId)))
            {
                throw new InvalidOperationException("Runbook processes with GitRefs must have a ProjectId");
            }

            // Unlike deployment processes, a runbook git id needs the project, the ref and the
            // process id from the request itself; no project query is made.
            var gitRunbookActions = runbookActions
                .Where(x => !string.IsNullOrWhiteSpace(x.GitRef))
                .Select(a => new RunbookProcessGitId(a.ProjectId.ToProjectId(), a.GitRef.ToGitRef(), a.ProcessId))
                .ToList();

            var result = new List<RunbookProcess>();
            
            foreach (var id in gitRunbookActions)
            {
                // Loaded one at a time in request order.
                result.Add(await runbookProcessDocumentStore.GetAsync(id, cancellationToken));
            }

            return result;
        }

        /// <summary>
        /// Pairs each loaded process with the request entry that named it, keeps only the actions
        /// listed in that entry, and attaches the owning project plus its channels. Runbook actions
        /// get an empty channel list.
        /// </summary>
        private async Task<List<DeploymentActionToUpdate>> GetAllActionsToUpdate(
            List<DeploymentProcess> deploymentProcesses,
            List<RunbookProcess> runbookProcesses,
            List<ActionsUpdateProcessResource> deploymentActions,
            List<ActionsUpdateProcessResource> runbookActions,
            CancellationToken cancellationToken)
        {
            // Distinct project ids across both kinds of process, so each project and its channels
            // load once.
            var projectIds = deploymentProcesses.Select(dp => dp.ProjectId)
                .Concat(runbookProcesses.Select(p => p.ProjectId))
                .Distinct()
                .ToList();

            // Keyed by ProjectId for the indexer lookups below, which throw KeyNotFoundException
            // if a process's project was not returned.
            var projects = (await projectDocumentStore.TryGetManyAsync(projectIds.Select(p => p.ToString()).AsReadOnly(), cancellationToken))
                .ToDictionary(p => p.Id.ToProjectId());

            // Groups exist only for projects that have at least one channel, so a deployment
            // process whose project has none makes allChannels[...] throw.
            var allChannels = LoadChannels(projectIds).GroupBy(c => c.ProjectId).ToDictionary(g => g.Key);

            var actionsToUpdate = new List<DeploymentActionToUpdate>();

            // Looked up by the process's legacy string id, so the request ProcessId must be in
            // that form; a duplicate deployment ProcessId throws here.
            var deploymentActionsByProcessId = deploymentActions.ToDictionary(a => a.ProcessId);

            foreach (var deploymentProcess in deploymentProcesses)
            {
                var actionsInProcess = deploymentActionsByProcessId[deploymentProcess.Id.ToLegacyStringId()];
                var actions = MapToDeploymentActions(deploymentProcess, actionsInProcess);

                foreach (var action in actions)
                {
                    actionsToUpdate.Add(new DeploymentActionToUpdate(
                        action,
                        project: projects[deploymentProcess.ProjectId],
                        channels: allChannels[deploymentProcess.ProjectId].ToList(),
                        processType: ProcessType.Deployment,
                        processId: deploymentProcess.Id.ToLegacyStringId()));
                }
            }

            // Key is "ProcessId-ProjectId"; an entry without a ProjectId ends in a dash, e.g.
            // ProcessId "RunbookProcess-1" with no project gives "RunbookProcess-1-".
            var runbookActionsByProcessIdAndProjectId = runbookActions.ToDictionary(a => a.ProcessId + "-" + a.ProjectId);

            foreach (var runbookProcess in runbookProcesses)
            {
                // Tries the key with the loaded process's own project first and falls back to the
                // dash-only key; if neither exists, the indexer throws.
                if (!runbookActionsByProcessIdAndProjectId.TryGetValue(runbookProcess.Id.ToLegacyStringId() + "-" + runbookProcess.ProjectId.Value,
                        out var actionsInProcess))
                {
                    actionsInProcess = runbookActionsByProcessIdAndProjectId[runbookProcess.Id.ToLegacyStringId() + "-"];
                }

                var actions = MapToDeploymentActions(runbookProcess, actionsInProcess);

                foreach (var action in actions)
                {
                    actionsToUpdate.Add(new DeploymentActionToUpdate(
                        action,
                        project: projects[runbookProcess.ProjectId],
                        channels: new List<Channel>(),
                        processType: ProcessType.Runbook,
                        processId: runbookProcess.Id.ToLegacyStringId()));
                }
            }

            return actionsToUpdate;
        }

        /// <summary>
        /// Queries the channel store once per block of project ids and concatenates the matches;
        /// channels with no ProjectId are excluded.
        /// </summary>
        private List<Channel> LoadChannels(List<ProjectId> projectIds)
        {
            var batches = projectIds.BatchWithBlockSize(BatchBlockSize);
            var result = new List<Channel>();

            foreach (var idBlock in batches)
            {
                var channelsForBlock = channelDocumentStore
                    .Query()
                    .Where(x => x.ProjectId != null && idBlock.Contains(x.ProjectId))
                    .ToList();
                result.AddRange(channelsForBlock);
            }

            return result;
        }

        /// <summary>
        /// Uses a HashSet of the requested ids; ids not present in the process are ignored, and
        /// results follow the process's own action order.
        /// </summary>
        private static IEnumerable<DeploymentAction> MapToDeploymentActions(IProcess deploymentProcess, ActionsUpdateProcessResource action)
        {
            var actionIds = action.ActionIds.ToHashSet();
            return deploymentProcess.AllActions.Where(a => actionIds.Contains(a.Id));
        }

        private async Task<DeploymentActionUpdateResult[]> TryUpdateAllActions(ActionTemplateActionsUpdaterRequest input,
            List<DeploymentActionToUpdate> actionsToUpdate, ILogger log,
            CancellationToken cancellationToken)
        {
            // The distinct template versions the selected actions currently reference, gathered so
            // they can be fetched in one query.
            var versionsInUse = actionsToUpdate
                .Select(x => x.Action.GetActionTemplateVersion())
                .Distinct()
                .ToArray();

            // Only versions of this template (LatestActionTemplateId equals the request id) that
            // are actually in use are loaded.
            var actionTemplateVersionsInUse = actionTemplateVersionDocumentStore
                .Query()
                .Where(x => x.LatestActionTemplateId == input.Id.Value && versionsInUse.Contains(x.Version))
                .ToArray();

            // Same process-id-to-ref map that Update builds, rebuilt here to pick each action's
            // settings identifier.
            var gitRefMap = input.ActionsToUpdate
                .Where(a => !string.IsNullOrWhiteSpace(a.GitRef))
                .ToDictionary(a => a.ProcessId, a => a.GitRef);

            // One updater instance is shared by every action in the request.
            var actionUpdater = new DeploymentActionUpdater(deploymentSettingsDocumentStore, channelDocumentStore, feedDocumentStore);

            // The null-forgiving operator means a template version that cannot be found is passed
            // on as null rather than stopping here.
            var targetVersion = (await actionTemplateVersionFinder.Find(input.Id,
                input.Version, cancellationToken))!;

            return actionsToUpdate
                .Select(a =>
                {
                    var projectId = a.Project.Id.ToProjectId();
                    var projectPath = GetProjectPath(a.ProcessId, projectId, a.ProcessType, gitRefMap);
                    // Git-stored deployment processes use git deployment settings; everything
                    // else, including runbooks that came with a git ref, uses the database
                    // settings derived from the project id.
                    var deploymentSettingsIdentifier =
                        projectPath is ProjectPathWithGitRef x
                            ? (DeploymentSettingsIdentifier)new DeploymentSettingsGitId(x.ProjectId, x.GitRef)
                            : DeploymentSettingsDatabaseId.DeriveFromProjectId(projectPath.ProjectId);

                    return actionUpdater.Update(
                        a,
                        targetVersion,
                        projectId,
                        deploymentSettingsIdentifier,
                        log,
                        FindCurrentVersion(a.Action, actionTemplateVersionsInUse),
                        input.DefaultPropertyValues.ToDictionary(d => d.Key, d => d.Value?.Value),
                        GetOverridesExceptUnmodifiedSensitiveVariables(input.Overrides)
                    );
                })
                .ToArray();
        }

        /// <summary>
        /// A git path is produced only when both conditions hold: the process is a deployment and
        /// its id has a ref in gitRefMap.
        /// </summary>
        private static ProjectPath GetProjectPath(string processId, ProjectId projectId, ProcessType processType, Dictionary<string, string> gitRefMap)
        {
            return processType != ProcessType.Deployment || !gitRefMap.ContainsKey(processId) ? projectId.ToProjectPath() : new ProjectPathWithGitRef(projectId, gitRefMap[processId].ToGitRef());
        }

        /// <summary>
        /// SingleOrDefault returns null when nothing matches and throws if two loaded versions
        /// share the same version value.
        /// </summary>
        private ActionTemplateVersion? FindCurrentVersion(DeploymentAction deploymentAction, ActionTemplateVersion[] actionTemplateVersionsInUse)
        {
            var versionToFind = deploymentAction.GetActionTemplateVersion();
            var actionTemplateVersion = actionTemplateVersionsInUse
                .SingleOrDefault(at => at.Version == versionToFind);
            return actionTemplateVersion;
        }

        /// <summary>
        /// Flattens overrides to plain strings. A sensitive override whose SensitiveValue HasValue
        /// but has no NewValue is dropped, so the step's existing secret is left untouched.
        /// Examples: a sensitive "Password" with NewValue "x" becomes "x"; a sensitive "Password"
        /// with HasValue and NewValue null is omitted; a non-sensitive entry maps to its Value.
        /// </summary>
        private static Dictionary<string, string?> GetOverridesExceptUnmodifiedSensitiveVariables(IDictionary<string, PropertyValueResource> overrides)
        {
            var result = new Dictionary<string, string?>();
            foreach (var keyValuePair in overrides)
            {
                // A null resource fails this test and is added below with a null value.
                if (keyValuePair.Value?.IsSensitive == true)
                {
                    if (keyValuePair.Value?.SensitiveValue.HasValue == true && keyValuePair.Value?.SensitiveValue.NewValue == null)
                        continue;

                    result.Add(keyValuePair.Key, keyValuePair.Value?.SensitiveValue.NewValue);

                    continue;
                }

                result.Add(keyValuePair.Key, keyValuePair.Value?.Value);
            }

            return result;
        }

        /// <summary>
        /// Carries every per-action result, the successful ones included, so the caller can see
        /// which actions failed.
        /// </summary>
        private static (ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult) UpdateFailedResult(DeploymentActionUpdateResult[] results)
        {
            return (ActionTemplateActionsUpdateOutcome.UpdateFailed, new ActionTemplateActionsUpdateResult {Results = results});
        }
        
        /// <summary>
        /// Only the manual merge entries are returned; the update results are not included in this
        /// outcome.
        /// </summary>
        private static (ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult) ManualMergeResult(List<ActionUpdateResultResource> manualMergeRequiredResultResources)
        {
            var actionTemplateActionsUpdateResult = new ActionTemplateActionsUpdateResult {ManualMergeResults = manualMergeRequiredResultResources.ToArray()};
            return (ActionTemplateActionsUpdateOutcome.ManualMergeRequired, actionTemplateActionsUpdateResult);
        }
        
        private static (ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult) SuccessResult(DeploymentActionUpdateResult[] results)
        {
            return (ActionTemplateActionsUpdateOutcome.Success, new ActionTemplateActionsUpdateResult {Results = results});
        }
        
        /// <summary>
        /// Holds only the errors of the first action that failed validation.
        /// </summary>
        private static (ActionTemplateActionsUpdateOutcome, ActionTemplateActionsUpdateResult) ValidationFailedResult(ValidationResult validationResult)
        {
            var actionTemplateActionsUpdateResult = new ActionTemplateActionsUpdateResult {ValidationFailures = validationResult.Errors};
            return (ActionTemplateActionsUpdateOutcome.ValidationFailed, actionTemplateActionsUpdateResult);
        }

        /// <summary>
        /// Groups the validation errors by property name, e.g. two errors on "Url" become {"Url":
        /// [first message, second message]}.
        /// </summary>
        private static ActionUpdateResultResource CreateManualMergeRequiredResultResource(DeploymentAction action, ValidationResult validationResult)
        {
            return new ActionUpdateResultResource(action.Id, ActionUpdateOutcome.ManualMergeRequired)
            {
                ManualMergeRequiredReasonsByPropertyName = validationResult.Errors
                    .GroupBy(pr => pr.PropertyName)
                    .ToDictionary(g => g.Key,
                        g => g.Select(pr => pr.ErrorMessage).ToArray())
            };
        }
    }
}
