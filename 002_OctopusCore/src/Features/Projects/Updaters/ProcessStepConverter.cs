/*
 * Converts incoming process element resources into domain deployment steps, actions and process
 * template usages for an existing process. ConvertProcessElements walks the resources in order and
 * hands each step to ConvertStep. ConvertStep builds the step and converts its actions through
 * ConvertAction, which calls MapStepPackageInputs for step package inputs. Steps and actions
 * already stored in the process are found by id, so that their stored properties and inputs can be
 * merged with the incoming ones. Action templates are loaded from the document store to restore
 * sensitive values and defaults that the incoming resource does not carry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Storage;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Features.Projects.Updaters;

public class ProcessStepConverter
{
    /// <summary>
    /// Turns the canonical tag names sent for tenant tags into tag ids where it can.
    /// </summary>
    private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    /// <summary>
    /// Source of action templates, read only when an action's properties name both a template id
    /// and a version.
    /// </summary>
    private readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    private readonly IStepPackageInputsMapper stepPackageInputsMapper;
    /// <summary>
    /// Used only when the stored and incoming step package major versions differ, to bring stored
    /// inputs up to the incoming major.
    /// </summary>
    private readonly IStepPackageInputsMigrator stepPackageInputsMigrator;

    public ProcessStepConverter(ICanonicalTagNameMapper canonicalTagNameMapper,
        IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IStepPackageInputsMapper  stepPackageInputsMapper,
        IStepPackageInputsMigrator stepPackageInputsMigrator)
    {
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.stepPackageInputsMapper = stepPackageInputsMapper;
        this.stepPackageInputsMigrator = stepPackageInputsMigrator;
    }

    /// <summary>
    /// Returns the elements in the same order as the resources. A resource that is neither a
    /// deployment step nor a template usage throws ArgumentOutOfRangeException, and nothing is
    /// returned for that call.
    /// </summary>
    public async Task<List<IProcessElement>> ConvertProcessElements(IProcess process,
        IList<CalvaDor.MessageContracts.ProcessElementResource> resources,
        CancellationToken cancellationToken)
    {
        var processElements = new List<IProcessElement>();

        // Only deployment steps clear this flag, so template usages placed before the first step
        // don't count as earlier steps.
        var isFirstDeploymentStep = true;
        foreach (var processElementResource in resources)
        {
            switch (processElementResource)
            {
                case CalvaDor.MessageContracts.DeploymentStepResource stepResource:
                    var deploymentStep = await ConvertStep(process, stepResource, cancellationToken);
                    // The first step has no previous step to start with, so StartWithPrevious
                    // becomes StartAfterPrevious. For example, resources [template usage, step
                    // with StartWithPrevious] give a step with StartAfterPrevious.
                    if (isFirstDeploymentStep && deploymentStep.StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
                    {
                        deploymentStep.StartTrigger = DeploymentStepStartTrigger.StartAfterPrevious;
                    }

                    isFirstDeploymentStep = false;

                    processElements.Add(deploymentStep);
                    break;
                case ProcessTemplateUsageResource templateUsageResource:
                    processElements.Add(templateUsageResource.ToProcessTemplateUsage());
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        $"Unknown process element resource type: {processElementResource.Type}");
            }
        }

        return processElements;
    }

    private async Task<DeploymentStep> ConvertStep(IProcess process,
        CalvaDor.MessageContracts.DeploymentStepResource step,
        CancellationToken cancellationToken)
    {
        // A blank or whitespace id marks a new step and gets a fresh GUID. Any other id is kept so
        // that it can match a stored step.
        var id = string.IsNullOrWhiteSpace(step.Id) ? Guid.NewGuid().ToString() : step.Id;
        // SingleOrDefault throws if more than one stored step has this id. A fresh GUID matches
        // nothing, so existing is null and no stored properties are merged.
        var existing = process.GetV1Steps().SingleOrDefault(s => s.Id == id);

        // Enum.Parse ignores case and maps each resource enum to the domain enum by name. A name
        // the domain enum lacks throws ArgumentException.
        var stepCopy = new DeploymentStep
        {
            Id = id,
            Name = step.Name,
            Condition = Enum.Parse<DeploymentStepCondition>(step.Condition.ToString(), true),
            StartTrigger = Enum.Parse<DeploymentStepStartTrigger>(step.StartTrigger.ToString(), true),
            PackageRequirement = Enum.Parse<DeploymentStepPackageRequirement>(step.PackageRequirement.ToString(), true)
        };
        stepCopy.ChangeSlug(step.Slug);
        // The matched step's stored properties go to WriteProperties along with the incoming ones;
        // for a new step null is passed.
        stepCopy.Properties.AddRange(PropertyValueMapping.WriteProperties(step.Properties, existing?.Properties));

        var actionCopies = new List<DeploymentAction>();

        // Actions are converted one at a time in resource order, each awaited before the next
        // starts.
        foreach (var action in step.Actions)
        {
            var actionCopy = await ConvertAction(process, action, cancellationToken);
            actionCopies.Add(actionCopy);
        }

        stepCopy.Actions.AddRange(actionCopies);
        return stepCopy;
    }

    private async Task<DeploymentAction> ConvertAction(IProcess process,
        CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource action,
        CancellationToken cancellationToken)
    {
        var id = string.IsNullOrWhiteSpace(action.Id) ? Guid.NewGuid().ToString() : action.Id;
        // Actions are matched across every action in the process, not only within this step, so an
        // action moved to another step still finds its stored copy.
        var existing  = process.GetAllV1Actions().SingleOrDefault(a => a.Id == id);

        // Inputs is awaited while the object is built, merging incoming step package inputs with
        // those of the matched action.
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
            Container = new CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints.DeploymentActionContainer
            {
                Image = action.Container.Image,
                FeedIdOrName = action.Container.FeedId,
                GitUrl = action.Container.GitUrl,
                Dockerfile = action.Container.Dockerfile,
            },
            EnvironmentsVariable = action.EnvironmentsVariable,
            ExcludedEnvironmentsVariable = action.ExcludedEnvironmentsVariable,
            TenantTagsVariable = action.TenantTagsVariable,
            ChannelsVariable = action.ChannelsVariable,
            Condition = Enum.Parse<DeploymentActionCondition>(action.Condition.ToString(), true),
            StepPackageVersion = action.StepPackageVersion,
            Inputs = await MapStepPackageInputs(existing, action, cancellationToken)
        };
        actionCopy.ChangeSlug(action.Slug);
        actionCopy.Properties.AddRange(PropertyValueMapping.WriteProperties(action.Properties, existing?.Properties));
        actionCopy.ExcludedEnvironments.ReplaceAll(action.ExcludedEnvironments);
        actionCopy.Environments.ReplaceAll(action.Environments);
        actionCopy.Channels.ReplaceAll(action.Channels);
        // A tag keeps its raw value when the mapper returns null or throws, so tags that can't be
        // resolved pass through unchanged.
        actionCopy.TenantTags.ReplaceAll(action.TenantTags
            .Select(t =>
            {
                try
                {
                    return canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t.Value) ?? t.Value;
                }
                catch (Exception)
                {
                    return t.Value;
                }
            })
            .ToReferenceCollection<TagCanonicalIdOrName>());

        actionCopy.Packages.ReplaceAll(action.Packages.Select(p => p.ToPackageReference()));

        var gitDependencies = action.GitDependencies.Select(g =>
            g.ToGitDependency());
        actionCopy.GitDependencies.ReplaceAll(gitDependencies);

        // Template handling runs only when the incoming properties carry both a template id and a
        // template version.
        if (actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out var templateId) &&
            actionCopy.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out var templateVersion))
        {
            // These stay null for a new action, so the id and version comparison below treats it
            // as changed.
            PropertyValue? existingTemplateId = null;
            PropertyValue? existingTemplateVersion = null;

            // && binds tighter than ||, so a new action is enough on its own. An existing action
            // must also have both template properties stored; without them its properties are left
            // as sent.
            if (existing == null ||
                existing.Properties.TryGetValue(SpecialVariables.Action.Template.Id, out existingTemplateId) &&
                existing.Properties.TryGetValue(SpecialVariables.Action.Template.Version, out existingTemplateVersion))
            {
                var template = await actionTemplateDocumentStore.GetOrNullAsync(templateId.Value, cancellationToken);

                // If no template has this id, the properties stay as sent.
                if (template != null)
                {
                    // True when the action is new or now points at a different template id or
                    // version than the stored one. For example, stored version 3 with incoming
                    // version 4 enters this branch.
                    if (existingTemplateId?.Value != templateId.Value ||
                        existingTemplateVersion?.Value != templateVersion.Value)
                    {
                        // Update all sensitive parameter values with those from the latest version of the action template
                        if (template.Version.ToString(CultureInfo.InvariantCulture) == templateVersion.Value)
                        {
                            // Only when the action targets the template's current version, read
                            // with the invariant culture: each sensitive template property
                            // overwrites whatever the client sent under that key.
                            foreach (var param in template.Properties.Where(p => p.Value.IsSensitive))
                            {
                                actionCopy.Properties[param.Key] = param.Value;
                            }
                        }
                    }

                    // Checked whether or not the template changed. On the current version, each
                    // sensitive parameter that has a default fills a property that is missing,
                    // null or has no value. Properties that already hold a value are kept.
                    if (templateVersion.Value == template.Version.ToString())
                    {
                        foreach (var param in template.Parameters.Where(p => p.IsSensitive() && p.HasDefault))
                        {
                            if (!actionCopy.Properties.ContainsKey(param.Name) || actionCopy.Properties[param.Name] == null || !actionCopy.Properties[param.Name].HasValue)
                            {
                                actionCopy.Properties[param.Name] = param.DefaultValue;
                            }
                        }
                    }
                }
            }
        }

        return actionCopy;
    }

    private async Task<StepPackageInputs?> MapStepPackageInputs(
        IMayBeFromAStepPackage? existing,
        CalvaDor.MessageContracts.IMayBeFromAStepPackageResource incoming,
        CancellationToken cancellationToken)
    {
        // With no stored action, or one not from a step package, the incoming inputs are taken as
        // sent, or null when none were sent.
        if (existing == null || !existing.IsFromStepPackage())
        {
            return incoming.Inputs != null ? new StepPackageInputs(incoming.Inputs.Value) : null;
        }

        var existingInputs = existing.Inputs;

        // Only major versions are compared. Stored 1.4.0 and incoming 1.9.2 share major 1 and skip
        // migration, while incoming 2.0.0 first migrates the stored inputs to major 2.
        var existingMajor = new SemanticVersion(existing.StepPackageVersion).Major;
        var incomingMajor = new SemanticVersion(incoming.StepPackageVersion).Major;

        if (incomingMajor != existingMajor)
        {
            var migrationResult = await stepPackageInputsMigrator.Migrate(
                existing.StepPackageId,
                existing.StepPackageVersion,
                incomingMajor,
                existing.Inputs,
                cancellationToken);

            existingInputs = migrationResult.Inputs;
        }

        var incomingInputs = new StepPackageInputs(incoming.Inputs.Value);

        // The mapper combines the incoming inputs with the stored or migrated ones under the
        // incoming package id and version.
        return stepPackageInputsMapper.Map(incoming.StepPackageId, incoming.StepPackageVersion, incomingInputs, existingInputs);
    }
}
