/*
 * Turns incoming deployment step resources into DeploymentStep objects for a process, matching
 * each incoming step and action by id against those the process already holds so existing
 * properties, template secrets and step package inputs can carry forward. ConvertSteps converts
 * steps in order through ConvertStep, which converts each action through ConvertAction, which
 * resolves inputs through MapStepPackageInputs. Resources without an id get a new GUID and count
 * as new.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts;
using Octopus.Versioning.Semver;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.ProcessTemplates.Updaters
{
    public class ProcessTemplateProcessStepConverter
    {
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IStepPackageInputsMapper stepPackageInputsMapper;
        readonly IStepPackageInputsMigrator stepPackageInputsMigrator;

        public ProcessTemplateProcessStepConverter(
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
        /// Converts resources one at a time, awaiting each, so output order matches input order; an
        /// empty list yields an empty result.
        /// </summary>
        public async Task<List<DeploymentStep>> ConvertSteps(IHaveTemplateSteps process, IList<DeploymentStepResource> resources, CancellationToken cancellationToken)
        {
            var deploymentSteps = new List<DeploymentStep>();

            foreach (var stepResource in resources)
            {
                var result = await ConvertStep(process, stepResource, cancellationToken);
                deploymentSteps.Add(result);
            }

            // The first step has no earlier step to run alongside, so a StartWithPrevious trigger
            // on it becomes StartAfterPrevious; later steps keep their trigger.
            if (deploymentSteps.Any() && deploymentSteps.First().StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
            {
                deploymentSteps.First().StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
            }

            return deploymentSteps;
        }

        async Task<DeploymentStep> ConvertStep(IHaveTemplateSteps process, DeploymentStepResource step, CancellationToken cancellationToken)
        {
            // A null or whitespace id marks a new step and gets a fresh GUID, which then matches
            // nothing already in the process.
            var id = string.IsNullOrWhiteSpace(step.Id) ? System.Guid.NewGuid().ToString() : step.Id;
            // SingleOrDefault returns null when no step has this id and throws if the process
            // holds more than one step with it.
            var existing = process.Steps.SingleOrDefault(s => s.Id == id);
            // The resource enums are mapped to the model enums by member name, ignoring case; a
            // name with no matching model member makes Enum.Parse throw.
            var stepCopy = new DeploymentStep
            {
                Id = id,
                Name = step.Name,
                Condition = System.Enum.Parse<DeploymentStepCondition>(step.Condition.ToString(), true),
                StartTrigger = System.Enum.Parse<DeploymentStepStartTrigger>(step.StartTrigger.ToString(), true),
                PackageRequirement = System.Enum.Parse<DeploymentStepPackageRequirement>(step.PackageRequirement.ToString(), true)
            };
            stepCopy.ChangeSlug(step.Slug);

            stepCopy.Properties.AddRange(PropertyValueMapping.WriteProperties(step.Properties, existing?.Properties));

            // Actions are converted in sequence with the cancellation token passed through, and
            // ToListAsync keeps them in resource order.
            var actions = await step.Actions.ToAsyncEnumerable()
                .Select(
                    async (actionResource, ct) => await ConvertAction(process, actionResource, ct))
                .ToListAsync(cancellationToken);
            stepCopy.Actions.AddRange(actions);

            return stepCopy;
        }

        async Task<DeploymentAction> ConvertAction(IHaveTemplateSteps process, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource action, CancellationToken cancellationToken)
        {
            var id = string.IsNullOrWhiteSpace(action.Id) ? System.Guid.NewGuid().ToString() : action.Id;
            // The lookup covers all actions of the process, not only this step's, so an action
            // placed under a different step is still matched.
            var existing = process.AllActions.SingleOrDefault(a => a.Id == id);

            // Container is dereferenced directly, so the incoming action must carry a non-null
            // Container; Inputs are resolved against the existing action before the slug and
            // collections are set.
            var actionCopy = new DeploymentAction
            {
                Id = id,
                Name = action.Name,
                ActionType = action.ActionType,
                Notes = action.Notes,
                IsDisabled = action.IsDisabled,
                IsRequired = action.IsRequired,
                WorkerPoolIdOrName = action.WorkerPoolId,
                WorkerPoolVariable = action.WorkerPoolVariable,
                Container = new DeploymentActionContainer { Image = action.Container.Image, FeedIdOrName = action.Container.FeedId, GitUrl = action.Container.GitUrl, Dockerfile = action.Container.Dockerfile },
                EnvironmentsVariable = action.EnvironmentsVariable,
                ExcludedEnvironmentsVariable = action.ExcludedEnvironmentsVariable,
                TenantTagsVariable = action.TenantTagsVariable,
                ChannelsVariable = action.ChannelsVariable,
                Condition = System.Enum.Parse<DeploymentActionCondition>(action.Condition.ToString(), true),
                StepPackageVersion = action.StepPackageVersion,
                Inputs = await MapStepPackageInputs(existing, action, cancellationToken)
            };
            actionCopy.ChangeSlug(action.Slug);

            actionCopy.Properties.AddRange(PropertyValueMapping.WriteProperties(action.Properties, existing?.Properties));
            actionCopy.ExcludedEnvironments.ReplaceAll(action.ExcludedEnvironments);
            actionCopy.Environments.ReplaceAll(action.Environments);
            actionCopy.Channels.ReplaceAll(action.Channels);
            // Each canonical tag name is turned into a tag id; if the mapper returns null or
            // throws, the value is kept as given, so an unresolved tag is stored unchanged.
            actionCopy.TenantTags.ReplaceAll(action.TenantTags.Select(t => {
                try {
                    return canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value) ?? t.Value;
                } catch(System.Exception) {
                    return t.Value;
                }
            }).Select(x => new CalvaDor.MessageContracts.Features.TagSets.TagCanonicalIdOrName(x)));
            actionCopy.Packages.ReplaceAll(action.Packages.Select(p => p.ToPackageReference()));
            var gitDependencies = action.GitDependencies.Select(g => g.ToGitDependency());
            actionCopy.GitDependencies.ReplaceAll(gitDependencies);
            
            // Template handling runs only when the incoming properties name both a template id and
            // a template version.
            if (actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out var templateId) && actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out var templateVersion))
            {
                PropertyValue? existingTemplateId = null, existingTemplateVersion = null;

                // Proceeds for a new action, or for an existing one that also has both template
                // properties; an existing action missing either skips all template handling below.
                if (existing == null || (existing.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out existingTemplateId) && existing.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out existingTemplateVersion)))
                {
                    var template = await actionTemplateDocumentStore.GetOrNullAsync(templateId.Value, cancellationToken);
                    if (template != null)
                    {
                        // For a new action both existing values are null, so this normally holds;
                        // for an existing one it holds only when template id or version differs,
                        // e.g. version 3 stored and 4 incoming.
                        if (existingTemplateId?.Value != templateId.Value || existingTemplateVersion?.Value != templateVersion.Value)
                        {
                            // Sensitive property values are copied from the template, overwriting
                            // what the incoming action sent, only when the incoming version equals
                            // the template's current version as invariant-culture text.
                            if (template.Version.ToString(CultureInfo.InvariantCulture) == templateVersion.Value)
                            {
                                foreach (var parameter in template.Properties.Where(p => p.Value.IsSensitive))
                                {
                                    actionCopy.Properties[parameter.Key] = parameter.Value;
                                }
                            }
                        }

                        // Whether or not anything changed, matching versions let every sensitive
                        // template parameter with a default fill an action property that is
                        // missing, null or without a value.
                        if (templateVersion.Value == template.Version.ToString())
                        {
                            foreach (var parameter in template.Parameters.Where(p => p.IsSensitive() && p.HasDefault))
                            {
                                if (!actionCopy.Properties.ContainsKey(parameter.Name) || actionCopy.Properties[parameter.Name] == null || !actionCopy.Properties[parameter.Name].HasValue)
                                {
                                    actionCopy.Properties[parameter.Name] = parameter.DefaultValue;
                                }
                            }
                        }
                    }
                }
            }

            // The snapshot is rebuilt as a model object; each parameter default keeps its
            // sensitivity flag, a null default stays null, and display settings go into a
            // case-insensitive dictionary.
            if (action.CommunityActionTemplateSnapshot != null)
            {
                actionCopy.ChangeCommunityActionTemplateSnapshot(new CommunityActionTemplateSnapshot(action.CommunityActionTemplateSnapshot.Id.ToCommunityActionTemplateId(),
                    action.CommunityActionTemplateSnapshot.Version, action.CommunityActionTemplateSnapshot.Parameters.Select(p => new ActionTemplateParameter(p.Name)
                    {
                        Id = p.Id,
                        Label = p.Label,
                        HelpText = p.HelpText,
                        DefaultValue = p.DefaultValue != null ? new PropertyValue(p.DefaultValue.Value, p.DefaultValue.IsSensitive) : null,
                        DisplaySettings = new Dictionary<string, string>(p.DisplaySettings, System.StringComparer.OrdinalIgnoreCase)
                    }).ToList()));
            }

            return actionCopy;
        }

        async Task<StepPackageInputs?> MapStepPackageInputs(IMayBeFromAStepPackage? existing, IMayBeFromAStepPackageResource incoming, CancellationToken cancellationToken)
        {
            //If incoming data is brand new steps, they won't have the existing package data, so just map the whole lot
            if (existing is null || !existing.IsFromStepPackage())
            {
                // Incoming inputs are taken as they are, or null when the resource has none;
                // nothing from the existing action is used.
                return incoming.Inputs is not null
                    ? new StepPackageInputs(incoming.Inputs.Value)
                    : null;
            }

            //Migrate inputs to the new version if the Major version is different
            var existingInputs = existing.Inputs;
            // Only major versions are compared: existing 1.4.0 with incoming 2.0.0 gives 1 and 2
            // and triggers migration, while 1.4.0 to 1.9.0 does not.
            var existingStepPackageMajorVersion = new SemanticVersion(existing.StepPackageVersion).Major;
            var incomingStepPackageMajorVersion = new SemanticVersion(incoming.StepPackageVersion).Major;

            if (incomingStepPackageMajorVersion != existingStepPackageMajorVersion)
            {
                var migrationResult = await stepPackageInputsMigrator.Migrate(existing.StepPackageId,
                    existing.StepPackageVersion,
                    incomingStepPackageMajorVersion,
                    existing.Inputs,
                    cancellationToken);

                existingInputs = migrationResult.Inputs;
            }

            // Past this point incoming inputs are required; a resource without inputs throws here
            // rather than mapping to null.
            var incomingOctoPackInputs = new StepPackageInputs(incoming.Inputs!.Value);
            return stepPackageInputsMapper.Map(incoming.StepPackageId, incoming.StepPackageVersion, incomingOctoPackInputs, existingInputs);
        }
    }
}
