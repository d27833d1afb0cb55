/*
 * Converts process element resources sent by a client into model steps and actions, carrying over
 * state from the process's current V1 steps and actions where ids match. ConvertProcessElements
 * walks the resources in order. It sends deployment steps to ConvertStep, which builds each action
 * through ConvertAction, and converts process template usages directly. ConvertAction uses the
 * matching existing action to merge properties, remap tenant tags to tag ids, restore sensitive
 * values from the latest action template, and map step package inputs through
 * MapStepPackageInputs, which may migrate stored inputs across a major version. The returned list
 * is not attached to the process; RunbookProcessUpdater swaps it in afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Model.Projects.Updaters
{
    public class ProcessStepConverter
    {
        /// <summary>
        /// Resolves canonical tag names in incoming tenant tags to tag ids; the other three
        /// dependencies serve ConvertAction's template lookup and MapStepPackageInputs.
        /// </summary>
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IStepPackageInputsMapper stepPackageInputsMapper;
        readonly IStepPackageInputsMigrator stepPackageInputsMigrator;

        public ProcessStepConverter(
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IStepPackageInputsMapper stepPackageInputsMapper,
            IStepPackageInputsMigrator stepPackageInputsMigrator)
        {
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.stepPackageInputsMapper = stepPackageInputsMapper;
            this.stepPackageInputsMigrator = stepPackageInputsMigrator;
        }

        /// <summary>
        /// Returns elements in the same order as the resources, and an empty list gives an empty
        /// result. Any resource that is neither a deployment step nor a template usage throws and
        /// aborts the whole conversion.
        /// </summary>
        public async Task<List<IProcessElement>> ConvertProcessElements(
            IProcess process,
            IList<ProcessElementResource> resources,
            CancellationToken cancellationToken)
        {
            var processElements = new List<IProcessElement>();
            // Only the first DeploymentStepResource counts as first, even when template usages
            // come before it. For [template usage, step A (StartWithPrevious), step B], A becomes
            // StartAfterPrevious and B is left alone.
            var isFirstDeploymentStep = true;
            foreach (var resource in resources)
            {
                switch (resource)
                {
                    case DeploymentStepResource stepResource:
                    {
                        var step = await ConvertStep(process, stepResource, cancellationToken);
                        // This exists to handle a migration from a v1 process to a v2 process,
                        // where the first step may have had its StartTrigger set to StartWithPrevious, which is not valid for the first step
                        if (isFirstDeploymentStep && step.StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
                        {
                            step.StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
                        }
                        isFirstDeploymentStep = false;
                        processElements.Add(step);
                        break;
                    }
                    case ProcessTemplateUsageResource templateUsageResource:
                        processElements.Add(templateUsageResource.ToProcessTemplateUsage());
                        break;
                    default:
                        throw new ArgumentOutOfRangeException($"Unknown process element resource type: {resource.Type}");
                }
            }

            return processElements;
        }

        /// <summary>
        /// Builds a fresh DeploymentStep from the resource; the existing V1 step with the same id
        /// only supplies prior property values for the merge.
        /// </summary>
        async Task<DeploymentStep> ConvertStep(IProcess process, DeploymentStepResource step, CancellationToken cancellationToken)
        {
            // A missing or whitespace id gets a new GUID, which matches no stored step, so the
            // step is treated as new and existing is null.
            var id = string.IsNullOrWhiteSpace(step.Id)
                ? Guid.NewGuid().ToString()
                : step.Id;

            // SingleOrDefault throws if the process holds more than one V1 step with this id.
            var existing = process.GetV1Steps().SingleOrDefault(s => s.Id == id);

            var stepCopy = new DeploymentStep
            {
                Id = id,
                Name = step.Name,
                Condition = Enum.Parse<DeploymentStepCondition>(step.Condition.ToString(), true),
                StartTrigger = Enum.Parse<DeploymentStepStartTrigger>(step.StartTrigger.ToString(), true),
                PackageRequirement = Enum.Parse<DeploymentStepPackageRequirement>(step.PackageRequirement.ToString(), true)
            };

            stepCopy.ChangeSlug(step.Slug!);
            // WriteProperties receives the previous step's properties, or null for a new step.
            stepCopy.Properties.AddRange(
                PropertyValueMapping.WriteProperties(step.Properties, existing?.Properties));

            var actionCopies = new List<DeploymentAction>();
            // Actions are awaited one at a time, so their order matches the resource's order.
            foreach (var action in step.Actions)
            {
                actionCopies.Add(await ConvertAction(process, action, cancellationToken));
            }

            stepCopy.Actions.AddRange(actionCopies);

            return stepCopy;
        }

        /// <summary>
        /// Copies the action resource field by field, then fills in collections, tenant tags and
        /// template-derived values. Existing is the current V1 action with the same id anywhere in
        /// the process, or null.
        /// </summary>
        async Task<DeploymentAction> ConvertAction(
            IProcess process,
            CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource action,
            CancellationToken cancellationToken)
        {
            var id = string.IsNullOrWhiteSpace(action.Id)
                ? Guid.NewGuid().ToString()
                : action.Id;
            var existing = process.GetAllV1Actions().SingleOrDefault(a => a.Id == id);

            var actionCopy = new DeploymentAction
            {
                Id = id,
                Name = action.Name!,
                ActionType = action.ActionType!,
                Notes = action.Notes,
                IsDisabled = action.IsDisabled,
                IsRequired = action.IsRequired,
                WorkerPoolIdOrName = action.WorkerPoolId,
                WorkerPoolVariable = action.WorkerPoolVariable,
                Container = new DeploymentActionContainer
                {
                    Image = action.Container.Image,
                    FeedIdOrName = action.Container.FeedId,
                    GitUrl = action.Container.GitUrl,
                    Dockerfile = action.Container.Dockerfile
                },
                EnvironmentsVariable = action.EnvironmentsVariable,
                ExcludedEnvironmentsVariable = action.ExcludedEnvironmentsVariable,
                TenantTagsVariable = action.TenantTagsVariable,
                ChannelsVariable = action.ChannelsVariable,

                Condition = Enum.Parse<DeploymentActionCondition>(action.Condition.ToString(), true),
                StepPackageVersion = action.StepPackageVersion,
                Inputs = await MapStepPackageInputs(existing, action, cancellationToken),
            };

            actionCopy.ChangeSlug(action.Slug);
            actionCopy.Properties.AddRange(
                PropertyValueMapping.WriteProperties(action.Properties, existing?.Properties));

            actionCopy.ExcludedEnvironments.ReplaceAll(action.ExcludedEnvironments);
            actionCopy.Environments.ReplaceAll(action.Environments);
            actionCopy.Channels.ReplaceAll(action.Channels);

            // Each tag value is looked up as a canonical name. When the mapper returns null or
            // throws, the raw value is kept, so a value that cannot be resolved passes through
            // unchanged.
            actionCopy.TenantTags.ReplaceAll(action.TenantTags.Select(t =>
            {
                try
                {
                    return canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value) ?? t.Value;
                }
                catch (Exception)
                {
                    return t.Value;
                }
            }).Select(x => new CalvaDor.MessageContracts.Features.TagSets.TagCanonicalIdOrName(x)));
            actionCopy.Packages.ReplaceAll(action.Packages.Select(p => p.ToPackageReference()));
            actionCopy.GitDependencies.ReplaceAll(action.GitDependencies.Select(g => g.ToGitDependency()));

            // Template handling runs only when the incoming action carries both the template id
            // and the template version properties.
            if (actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out var templateId)
                && actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out var templateVersion))
            {
                // Skip sensitive value fixing if there is already an action with the same TemplateId and TemplateVersion (not adding a new action)
                PropertyValue? existingTemplateId = null;
                PropertyValue? existingTemplateVersion = null;
                // Passes for every new action, and for existing actions that also carry both
                // template properties; an existing action missing either one skips the template
                // logic entirely.
                if (existing == null || existing.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out existingTemplateId) && existing.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out existingTemplateVersion))
                {
                    // Returns null when the template no longer exists, in which case the
                    // properties are left as sent.
                    var latestActionTemplate = await actionTemplateDocumentStore.GetOrNullAsync(templateId.Value, cancellationToken);

                    if (latestActionTemplate != null)
                    {
                        // We want to fix the value if either the template id or version has changed. (If the version
                        // hasn't changed then the form in the client must have been open while an edit was made. It could
                        // have been a change to the version. So we want to fix the value if either of these have changed.)
                        if (existingTemplateId?.Value != templateId.Value || existingTemplateVersion?.Value != templateVersion.Value)
                        {
                            // Sensitive values are copied from the template only when the action
                            // is pinned to the template's latest version, compared ordinally as
                            // invariant-culture strings. With the action at version 3 and the
                            // latest template at 3, every sensitive template property overwrites
                            // the action's value; with the action at 2, none do.
                            if (string.Equals(latestActionTemplate.Version.ToString(CultureInfo.InvariantCulture), templateVersion.Value, StringComparison.Ordinal))
                            {
                                foreach (var p in latestActionTemplate.Properties.Where(p => p.Value.IsSensitive))
                                {
                                    actionCopy.Properties[p.Key] = p.Value;
                                }
                            }
                        }

                        // Runs for new and existing actions alike whenever the incoming version
                        // equals the latest template version.
                        if (templateVersion.Value == latestActionTemplate.Version.ToString())
                        {
                            // replace empty sensitive template parameters with their default value
                            foreach (var templateParameter in latestActionTemplate.Parameters.Where(p => p.IsSensitive() && p.HasDefault))
                            {
                                // A parameter counts as empty when it is absent, equal to
                                // default(PropertyValue) or without a value; values that are set
                                // are never overwritten.
                                if (!actionCopy.Properties.ContainsKey(templateParameter.Name)
                                    || actionCopy.Properties[templateParameter.Name] == default(PropertyValue)
                                    || !actionCopy.Properties[templateParameter.Name].HasValue)
                                {
                                    actionCopy.Properties[templateParameter.Name] = templateParameter.DefaultValue;
                                }
                            }
                        }
                    }
                }
            }

            return actionCopy;
        }

        /// <summary>
        /// Stored inputs matter only if the existing action came from a step package. Otherwise the
        /// incoming inputs are wrapped as they are, or null is returned when none were sent.
        /// </summary>
        private async Task<StepPackageInputs?> MapStepPackageInputs(IMayBeFromAStepPackage? existing, IMayBeFromAStepPackageResource incoming, CancellationToken cancellationToken)
        {
            if (existing is not null && existing.IsFromStepPackage())
            {
                var existingInputs = existing.Inputs;

                // Only major versions are compared. Moving from 1.4.0 to 1.5.2 maps directly,
                // while moving from 1.4.0 to 2.0.0 first migrates the stored inputs to major 2, so
                // the mapper receives inputs already migrated.
                var existingVersion = new SemanticVersion(existing.StepPackageVersion!);
                var incomingVersion = new SemanticVersion(incoming.StepPackageVersion!);
                if (incomingVersion.Major != existingVersion.Major)
                {
                    existingInputs = (await stepPackageInputsMigrator.Migrate(existing.StepPackageId!, existing!.StepPackageVersion!, incomingVersion.Major, existing.Inputs, cancellationToken)).Inputs;
                }

                var incomingInputs = new StepPackageInputs(incoming.Inputs!.Value);
                // The result comes from the mapper combining the incoming inputs with the stored,
                // possibly migrated, ones under the incoming package id and version.
                return stepPackageInputsMapper.Map(incoming.StepPackageId!, incoming.StepPackageVersion!, incomingInputs, existingInputs);
            }

            return incoming.Inputs is not null
                ? new StepPackageInputs(incoming.Inputs!.Value)
                : null;
        }
    }
}
