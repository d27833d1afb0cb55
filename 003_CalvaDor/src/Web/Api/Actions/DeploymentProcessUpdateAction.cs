/*
 * Handles an HTTP update of a project's deployment process and saves the new process and the
 * records that depend on it in one transaction. ExecuteRegistered binds the request body and loads
 * the stored process. It rejects the request if the model is invalid, the process is frozen or the
 * version is stale, then converts the posted steps. Before the step list is swapped, it checks the
 * new steps against the old ones so that protected actions, packages and names are kept. After
 * validation it prunes references to environments, channels and worker pools that no longer exist.
 * It then updates the process, prunes dependent variable scopes and channel rules, and commits
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation.Results;
using Nancy;
using Nancy.ModelBinding;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Mappings;
using CalvaDor.Extensibility.Mappings.Model;
using CalvaDor.Extensibility.Mappings.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Spaces;
using CalvaDor.Authentication;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Api.Actions
{
    public partial class DeploymentProcessUpdateAction : Web.Infrastructure.Api.CustomActionWithIdResponder<DeploymentProcessUpdateAction>
    {
        /// <summary>
        /// The registered responses are static, so each status and message is set up once for the
        /// type and shared by every request.
        /// </summary>
        static readonly OctopusJsonRegistration<DeploymentProcessResource> deploymentResponse = RegisterReturnedResponse<DeploymentProcessResource>(HttpStatusCode.OK);
        static readonly InvalidModelRegistration invalidModelRegistration = RegisterInvalidModel("Model is invalid.");
        static readonly BadRequestRegistration validationFailedResponse = RegisterBadRequest("Validation failed.");
        static readonly BadRequestRegistration processFrozenResponse = RegisterBadRequest("You cannot modify this deployment process because it is frozen. You'll need to create a new deployment process instead.");
        static readonly BadRequestRegistration versionChangedResponse = RegisterBadRequest(@"Changes to this deployment process could not be saved, because another user has made changes to the deployment process between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");
        static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        private readonly ISpacePartition spacePartition;
        /// <summary>
        /// One validator per action instance, applied to the converted domain model rather than to
        /// the posted resource.
        /// </summary>
        readonly DeploymentProcessValidator deploymentProcessValidator = new DeploymentProcessValidator();

        public DeploymentProcessUpdateAction(IOctopusRelationalTransaction transaction,
            IEventStore eventStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // Binding gives an optional value; an empty body yields None and is answered with the
            // no-body response before anything is loaded.
            var resource = this.Bind<DeploymentProcessResource>();
            if (resource.None())
                return noRequestBody.Response();
            
            var deploymentProcessResource = resource.Value;

            var model = transaction.LoadRequired<DeploymentProcess>(id);

            // Runs before Validate so that deprecated and current package property keys agree when
            // the resource is checked, and so that package data is filled in from the stored
            // action with the same id.
            PolyfillActionPackageProperties(transaction, deploymentProcessResource, model);
            Validate(deploymentProcessResource);
            if (!ModelValidationResult.IsValid)
                return invalidModelRegistration.Response(ModelValidationResult);

            if (model.IsFrozen)
            {
                return processFrozenResponse.Response();
            }

            // Optimistic concurrency check. If the stored version is 5 and the client edited from
            // version 4, the request is rejected and nothing is changed.
            if (model.Version != deploymentProcessResource.Version)
            {
                return versionChangedResponse.Response();
            }

            // The version is bumped here, so the saved process and the returned resource both
            // carry the next number (5 becomes 6).
            model.Version++;

            var project = transaction.LoadRequired<Project>(model.OwnerId);

            var newSteps = ConvertSteps(model, deploymentProcessResource.Steps);

            // These three checks compare model.Steps, the old steps, with the converted steps, so
            // they must run before the list is cleared and refilled below.
            var invalidStepNameChanges = ValidateStepNameChanges(model.Steps, newSteps);
            var releaseCreationIssue = ValidateReleaseCreationSetup(project, model.Steps, newSteps);
            var versioningStrategySetupIssue = ValidateVersioningStrategy(project, model.Steps, newSteps);
            model.Steps.Clear();
            model.Steps.AddRange(newSteps);

            // Runs before validation, so the validator sees RunOnServer set on every action that
            // names a worker pool.
            SetRunOnServerForWorkerPoolActions(model);

            // Step-name, release-creation and versioning failures are merged into one result, so
            // the client receives every problem in a single response.
            var validationResult = deploymentProcessValidator.Validate(model);
            validationResult.Errors.AddRange(invalidStepNameChanges);
            if (releaseCreationIssue != null)
                validationResult.Errors.Add(releaseCreationIssue);
            if (versioningStrategySetupIssue != null)
                validationResult.Errors.Add(versioningStrategySetupIssue);

            if (!validationResult.IsValid)
            {
                return validationFailedResponse.Response(validationResult);
            }

            // Pruning happens only after validation passes and before the event is built, so the
            // stored event snapshot and the update both reflect the pruned process.
            AutoHealAnyNonExistantEnvironments(model);
            AutoHealAnyNonExistantChannels(model);
            RemoveAnyNonExistantWorkerPools(model);
            // The audit event carries the model as it stands after the version bump and the
            // pruning.
            eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Changed, spacePartition.GetSpaceId())
                .Append("Deployment process for ").AppendReference(project.Name, project.Id)
                .Append(" was changed")
                .AlsoRelatesTo(model.Id)
                .Build(), model);
            transaction.Update(model);
            // Both follow-up steps change other documents, a variable set and channels, inside the
            // same transaction, so everything is saved together by the single Commit below.
            RemoveOrUpdateAnyVariablesThatAreDependentOnActionsThatHaveBeenDeleted(model, project);
            RemoveChannelRulesAndActionsReferencingRemovedPackages(model, project);
            transaction.Commit();
            return deploymentResponse.ReturnOctopusJson(this, ResourceMapper.ConvertTo<DeploymentProcessResource>(model));
        }

        /// <summary>
        /// Returns null when the project has no donor package. Otherwise it returns only the first
        /// problem found: the donor action was deleted, the donor action was disabled, or its
        /// package reference was removed. Action ids are compared ordinally and without regard to
        /// case here.
        /// </summary>
        ValidationFailure ValidateVersioningStrategy(Project project, List<DeploymentStep> originalSteps, List<DeploymentStep> newSteps)
        {
            if (project.VersioningStrategy.DonorPackage == null)
                return null;
            
            var originalAction = originalSteps.SelectMany(a => a.Actions).Single(a => a.Id.Equals(project.VersioningStrategy.DonorPackage.DeploymentActionId, StringComparison.OrdinalIgnoreCase));
            var currentAction = newSteps.SelectMany(a => a.Actions)
                .FirstOrDefault(a => a.Id.Equals(project.VersioningStrategy.DonorPackage.DeploymentActionId, StringComparison.OrdinalIgnoreCase));
            if (currentAction == null) return new ValidationFailure("steps", $"'{originalAction.Name}' could not be deleted because it is used as part of the release versioning strategy.");
            if (currentAction.IsDisabled) return new ValidationFailure("steps", $"'{currentAction.Name}' could not be disabled because it is used as part of the release versioning strategy.");
            if (!currentAction.Packages.TryGetById(project.VersioningStrategy.DonorPackage.PackageReferenceId, out _))
            {
                // The missing reference is looked up on the old action so that the message can
                // name the package id the user removed.
                var actionPackageReference = originalAction.Packages.GetById(project.VersioningStrategy.DonorPackage.PackageReferenceId);
                return new ValidationFailure("packages", $"Package reference to {actionPackageReference.PackageId} could not be deleted because it is used for the project's release versioning strategy.");
            }

            return null;
        }

        /// <summary>
        /// Applies only when automatic release creation is on and a creation package is set. It
        /// performs the same delete, disable and package-removal checks as the versioning check,
        /// but it matches action ids with exact equality.
        /// </summary>
        ValidationFailure ValidateReleaseCreationSetup(Project project, List<DeploymentStep> originalSteps, List<DeploymentStep> newSteps)
        {
            if (!project.AutoCreateRelease || project.ReleaseCreationStrategy?.ReleaseCreationPackage == null)
                return null;

            var oldActions = originalSteps.SelectMany(s => s.Actions).ToArray();
            var newActions = newSteps.SelectMany(s => s.Actions).ToArray();

            var creationPackage = project.ReleaseCreationStrategy.ReleaseCreationPackage;
            var originalAction = oldActions.Single(a => creationPackage.DeploymentActionId == a.Id);

            var currentAction = newActions.SingleOrDefault(a => creationPackage.DeploymentActionId == a.Id);
            if (currentAction == null)
                return new ValidationFailure("steps", $"'{originalAction.Name}' could not be deleted because it is used as part of the release creation strategy.");
            if (currentAction.IsDisabled)
                return new ValidationFailure("steps", $"'{currentAction.Name}' could not be disabled because it is used as part of the release creation strategy.");

            if (!currentAction.Packages.TryGetById(creationPackage.PackageReferenceId, out _))
            {
                var actionPackageReference = originalAction.Packages.GetById(creationPackage.PackageReferenceId);
                return new ValidationFailure("packages", $"Package reference to {actionPackageReference.PackageId} could not be deleted because it is used for the project's release creation strategy.");
            }

            return null;
        }

        /// <summary>
        /// For each posted action it reconciles three current/deprecated property pairs. It then
        /// hands the posted action and the stored action with the same id to the package polyfill;
        /// for a newly added action, the stored action is null.
        /// </summary>
        static void PolyfillActionPackageProperties(IOctopusQueryExecutor queryExecutor, DeploymentProcessResource resource, DeploymentProcess model)
        {
            foreach (var deploymentAction in resource.Steps.SelectMany(step => step.Actions))
            {
                SyncDeprecatedProperties(deploymentAction.Properties, SpecialVariables.Action.Package.PackageId, SpecialVariables.Action.Package.NuGetPackageId);
                SyncDeprecatedProperties(deploymentAction.Properties, SpecialVariables.Action.Package.PackageVersion, SpecialVariables.Action.Package.NuGetPackageVersion);
                SyncDeprecatedProperties(deploymentAction.Properties, SpecialVariables.Action.Package.FeedId, SpecialVariables.Action.Package.NuGetFeedId);

                var action = model.AllActions.SingleOrDefault(x => x.Id == deploymentAction.Id);
                DeploymentActionPackageBackwardsCompatibility.PolyfillPackages(queryExecutor, deploymentAction, action);
            }
        }

        /// <summary>
        /// Collects the distinct channel ids used by all actions and loads them under an
        /// all-permissions context. Any id that did not load is removed from every action's channel
        /// set. For example, if actions use C1, C2 and C3 and only C1 and C3 load, C2 is stripped
        /// everywhere.
        /// </summary>
        void AutoHealAnyNonExistantChannels(DeploymentProcess process)
        {
            var allUnhealedChannels = process.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Channels).Distinct()
                .OrderBy(e => e)
                .ToList();

            var existingChannels = transaction.AsUserWithAllPermissions().Load<Channel>(allUnhealedChannels);

            // Distinct above is case-sensitive, but this difference and the removal below ignore
            // case, so differently cased copies of a deleted id are all removed.
            var deletedChannelIds = allUnhealedChannels.Except(existingChannels.Select(e => e.Id), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Clear any actions that have missing channels
            if (deletedChannelIds.Any())
            {
                var actionsContainingMissingEnvironments = process.Steps
                    .SelectMany(s => s.Actions)
                    .ToList();

                foreach (var action in actionsContainingMissingEnvironments)
                {
                    action.Channels.RemoveWhere(e => deletedChannelIds.Contains(e, StringComparer.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Works like the channel pruning, but included and excluded environments are pooled into
        /// one lookup. A missing id is removed from both sets on every action.
        /// </summary>
        void AutoHealAnyNonExistantEnvironments(DeploymentProcess process)
        {
            var allUnhealedEnvironments = process.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Environments.Concat(a.ExcludedEnvironments)).Distinct()
                .OrderBy(e => e)
                .ToList();

            var existingEnvironments = transaction.AsUserWithAllPermissions().Load<DeploymentEnvironment>(allUnhealedEnvironments);

            var deletedEnvironmentIds = allUnhealedEnvironments.Except(existingEnvironments.Select(e => e.Id), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Clear any actions that have missing environments
            if (deletedEnvironmentIds.Any())
            {
                var actionsContainingMissingEnvironments = process.Steps
                    .SelectMany(s => s.Actions)
                    .ToList();

                foreach (var action in actionsContainingMissingEnvironments)
                {
                    action.Environments.RemoveWhere(e => deletedEnvironmentIds.Contains(e, StringComparer.OrdinalIgnoreCase));
                    action.ExcludedEnvironments.RemoveWhere(e => deletedEnvironmentIds.Contains(e, StringComparer.OrdinalIgnoreCase));
                }
            }
        }

        /// <summary>
        /// Blank pool ids are skipped. Any action whose pool no longer loads gets an empty string,
        /// not null, as its WorkerPoolId.
        /// </summary>
        void RemoveAnyNonExistantWorkerPools(DeploymentProcess process)
        {
            var allUnmodifiedWorkerPools = process.Steps.SelectMany(s => s.Actions)
                .Select(a => a.WorkerPoolId)
                .Where(wp => !string.IsNullOrWhiteSpace(wp))
                .Distinct()
                .OrderBy(e => e)
                .ToList();

            var existingWorkerPools = transaction.AsUserWithAllPermissions().Load<WorkerPool>(allUnmodifiedWorkerPools).ToList();

            var deletedWorkerPoolIds = allUnmodifiedWorkerPools
                .Except(existingWorkerPools.Select(e => e.Id), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Clear any actions that have missing worker pools
            if (deletedWorkerPoolIds.Any())
            {
                // Runs after SetRunOnServerForWorkerPoolActions, so an action whose pool is
                // cleared here keeps the RunOnServer property that was set earlier.
                var actionsContainingMissingEnvironments = process.Steps
                    .SelectMany(s => s.Actions)
                    .ToList();

                foreach (var action in actionsContainingMissingEnvironments)
                {
                    if (deletedWorkerPoolIds.Contains(action.WorkerPoolId, StringComparer.OrdinalIgnoreCase))
                    {
                        action.WorkerPoolId = "";
                    }
                }
            }
        }

        /// <summary>
        /// Every action with a non-blank WorkerPoolId has its RunOnServer property overwritten with
        /// "true", whatever value was posted.
        /// </summary>
        void SetRunOnServerForWorkerPoolActions(DeploymentProcess process)
        {
            var actionsContainingWorkerPools = process.Steps
                .SelectMany(s => s.Actions)
                .ToList();

            foreach (var action in actionsContainingWorkerPools)
            {
                if (!string.IsNullOrWhiteSpace(action.WorkerPoolId))
                {
                    action.Properties[SpecialVariables.Action.RunOnServer] = new PropertyValue("true", false);
                }
            }
        }
        
        /// <summary>
        /// Narrows each variable's Action scope to the action ids still in the process; for
        /// example, the scope {A1, A2} becomes {A1} once A2 is deleted. The boolean result only
        /// decides whether an audit event is written; the variable set is updated either way.
        /// </summary>
        void RemoveOrUpdateAnyVariablesThatAreDependentOnActionsThatHaveBeenDeleted(DeploymentProcess process, Project owner)
        {
            var allActionIds = process.AllActions.Select(a => a.Id).ToArray();
            var variables = transaction.AsUserWithAllPermissions().LoadRequired<VariableSet>(owner.VariableSetId);
            if (variables.Variables.ModifyReferencesInFieldRemovingVariablesWhereAllRefsAreRemoved(ScopeField.Action, v => v.Intersect(allActionIds)))
            {
                eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Changed, spacePartition.GetSpaceId())
                    .Append("Variables for ").AppendReference(owner.Name, owner.Id)
                    .Append(" were changed")
                    .AlsoRelatesTo(variables.Id)
                    .Build(), variables);
            }
            transaction.Update(variables);
        }

        void RemoveChannelRulesAndActionsReferencingRemovedPackages(DeploymentProcess process, Project project)
        {
            // Builds a case-insensitive map from each action id to the set of its package
            // reference ids. Actions with no packages get no entry at all, so rule entries that
            // point at them count as missing.
            var allActionPackageReferences = process.AllActions
                .Select(action => new {action, actionId = action.Id})
                .SelectMany(a => a.action.Packages, (a, packageReference) => new {a, packageReference})
                .Select(a => new {a.a.actionId, packageReferenceId = a.packageReference.Id})
                .GroupBy(actionPackages => actionPackages.actionId, actionPackages => actionPackages.packageReferenceId)
                .ToDictionary(x => x.Key, x => x.ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

            //get all channels
            foreach (var channel in transaction.AsUserWithAllPermissions().Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", project.Id).ToList())
            {
                var totalRemoved = 0;
                // The array copy lets rules be removed from channel.Rules while iterating.
                foreach (var rule in channel.Rules.ToArray())
                {
                    //remove any package steps that we don't have and don't match on the names
                    totalRemoved += rule.DeploymentActionPackages.RemoveWhere(a => !allActionPackageReferences.ContainsKey(a.DeploymentActionId) || !allActionPackageReferences[a.DeploymentActionId].Contains(a.PackageReferenceId));

                    //If the removing of steps means there are no steps left then remove the rule
                    if (rule.DeploymentActionPackages.Count == 0)
                        channel.Rules.Remove(rule);
                }

                // A channel is audited and updated only when at least one rule entry was dropped.
                if (totalRemoved > 0)
                {
                    eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.Changed, spacePartition.GetSpaceId())
                        .Append("Rules and Rule Steps removed for channel ").AppendReference(channel.Name, channel.Id)
                        .Append(" on project ").AppendReference(project.Name, project.Id).Append(" due to referenced steps being removed.")
                        .Build(), channel);
                    transaction.Update(channel);
                }
            }
        }

        /// <summary>
        /// If the posted first step is set to start with the previous step, it is changed to start
        /// after it, because no step comes before it. Later steps keep their triggers.
        /// </summary>
        List<DeploymentStep> ConvertSteps(DeploymentProcess process, IEnumerable<DeploymentStepResource> resources)
        {
            var steps = resources
                .Select(r => ConvertStep(process, r))
                .ToList();

            // the first step cannot start with a previous step
            if (steps.Any() && steps.First().StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
                steps.First().StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;

            return steps;
        }

        DeploymentStep ConvertStep(DeploymentProcess process, DeploymentStepResource step)
        {
            // A step posted without an id gets a new GUID. Because that id cannot match a stored
            // step, existingStep is null and WriteProperties receives no prior properties.
            var stepId = string.IsNullOrWhiteSpace(step.Id) ? Guid.NewGuid().ToString() : step.Id;
            var existingStep = process.Steps.SingleOrDefault(s => s.Id == stepId);
            var model = new DeploymentStep
            {
                Id = stepId,
                Name = step.Name,
                Condition = step.Condition,
                StartTrigger = step.StartTrigger,
                PackageRequirement = step.PackageRequirement,
            };

            // The stored step's properties, matched by exact id, are passed alongside the posted
            // ones so that WriteProperties can use the old values.
            model.Properties.AddRange(PropertyValueMapping.WriteProperties(step.Properties, existingStep?.Properties));

            foreach (var deploymentAction in step.Actions.Select(r => ConvertAction(process, r)))
                model.Actions.Add(deploymentAction);

            return model;
        }

        /// <summary>
        /// Does nothing unless the deprecated key is present. When both keys exist, the current
        /// value overwrites the deprecated one. When only the deprecated key exists, its value is
        /// copied to the current key. For example, {NuGetPackageId: "A"} gains PackageId: "A".
        /// </summary>
        public static void SyncDeprecatedProperties(IDictionary<string, PropertyValueResource> properties, string currentVariable, string deprecatedVariable)
        {
            if (!properties.ContainsKey(deprecatedVariable))
                return;

            if (properties.ContainsKey(currentVariable))
            {
                properties[deprecatedVariable] = properties[currentVariable];
            }
            else
            {
                properties[currentVariable] = properties[deprecatedVariable];
            }
        }

        /// <summary>
        /// Reports steps and actions, matched to the originals by case-sensitive id, whose name is
        /// new or changed and fails the bracket test. An unchanged name passes even if it contains
        /// a bracket, so processes that were saved earlier can still be resaved.
        /// </summary>
        ValidationFailure[] ValidateStepNameChanges(List<DeploymentStep> original, List<DeploymentStep> newState)
        {
            var changedSteps = newState.Where(step =>
                {
                    var originalStep = original.FirstOrDefault(o => o.Id.Equals(step.Id));
                    return HasNameBecomeInvalid(originalStep, step);
                })
                .Select(step => new ValidationFailure("Step name", $"'{step.Name}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes."));

            var originalActions = original.SelectMany(s => s.Actions).ToList();
            var changedActions = newState.SelectMany(s => s.Actions)
                .Where(action =>
                {
                    var originalAction = originalActions.FirstOrDefault(o => o.Id.Equals(action.Id));
                    return HasNameBecomeInvalid(originalAction, action);
                })
                .Select(step => new ValidationFailure("Action name", $"'{step.Name}' contains invalid characters. Names can only contain letters, numbers, periods, commas, dashes, underscores or hashes."));

            // Both queries are lazy and are evaluated only here, step failures first and then
            // action failures.
            return changedSteps.Concat(changedActions).ToArray();
        }

        private bool HasNameBecomeInvalid(INamed original, INamed newState)
        {
            // True when the item is new, or its name differs from the original, and the new name,
            // with null treated as empty, contains a square bracket.
            var hasNameBecomeInvalidChar = ((original != null && !original.Name.Equals(newState.Name ?? ""))
                                            || original == null)
                                           && HasAdditionalInvalidCharactersForADeploymentProcessComponentName.IsMatch(newState.Name ?? "");

            return hasNameBecomeInvalidChar;
        }

        /// <summary>
        /// Matches a single '[' or ']' character anywhere in the name.
        /// </summary>
        private static readonly Regex HasAdditionalInvalidCharactersForADeploymentProcessComponentName = new Regex(@"[\[\]]", RegexOptions.Compiled);
    }
}
