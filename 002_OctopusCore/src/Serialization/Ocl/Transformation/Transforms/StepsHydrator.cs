/*
 * Adds to step-template-based actions the values held by their action template, and strips those
 * values out again. Both HydrateSteps and DehydrateSteps first build a lookup of every action
 * template and every stored template version, with IDs turned into slugs where the converter
 * succeeds. They then walk all actions of the steps. Hydration copies the template's action type
 * plus any properties and packages the action lacks, and then rejects steps that share an Id.
 * Dehydration clears the action type and removes the template's properties and packages from the
 * action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Ocl;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class StepsHydrator(
    IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
    IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore,
    ITinyTypeConverter tinyTypeConverter,
    ILogger logger)
    : IStepsHydrator
{
    /// <summary>
    /// Both stores are wrapped once here with AsSystemRunner and are only ever queried.
    /// </summary>
    private readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore = actionTemplateDocumentStore.AsSystemRunner();
    private readonly IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore.AsSystemRunner();

    public async Task HydrateSteps(IHaveSteps steps, TinyType<string> entityId, CancellationToken cancellationToken)
    {
        // The lookup is rebuilt on every call; nothing is cached between calls.
        var actionTemplateLookups = await BuildActionTemplateLookup(entityId, cancellationToken);

        foreach (var action in steps.AllActions)
        {
            HydrateAction(action, actionTemplateLookups);
        }

        // Runs after hydration and groups by step Id; for example, steps with Ids a, b, a give
        // ["a"], and the exception message lists "a".
        var duplicateStepNames = steps.Steps
            .GroupBy(s => s.Id)
            .Where(g => g.Count() > 1)
            .Select(s => s.Key)
            .ToList();

        if (duplicateStepNames.Any())
        {
            throw new OclException("Found steps with duplicate IDs: " + string.Join(", ", duplicateStepNames));
        }
    }

    public async Task DehydrateSteps(IHaveSteps steps, TinyType<string> entityId, CancellationToken cancellationToken)
    {
        var actionTemplateLookups = await BuildActionTemplateLookup(entityId, cancellationToken);

        foreach (var action in steps.AllActions)
        {
            DehydrateAction(action, actionTemplateLookups);
        }
    }

    private void HydrateAction(DeploymentAction action, IEnumerable<ActionTemplateLookupItem> actionTemplateLookups)
    {
        // Actions that are not based on a step template are left untouched.
        if (!action.IsBasedOnStepTemplate())
        {
            return;
        }

        var templateId = action.GetActionTemplateId();
        var templateVersion = action.GetActionTemplateVersion();
        // Matching uses plain equality on both Id and version, so the action's template Id must be
        // in the same form, slug or ID, as the lookup entry.
        var actionTemplate = actionTemplateLookups.FirstOrDefault(t => t.Id == templateId && t.Version == templateVersion);

        if (actionTemplate == null)
        {
            throw new EntityNotFoundException($"Action Template with ID '{templateId}' and version v{templateVersion} specified in OCL was not found.")
                .WithEntityType<ActionTemplate>()
                .WithData("Id", templateId)
                .WithData("Version", templateVersion);
        }

        // The action type is always taken from the template, overwriting any value already on the
        // action.
        action.ActionType = actionTemplate.ActionType;

        HydrateProperties(action, actionTemplate.Properties);
        HydratePackageReferences(action, actionTemplate.Packages);
    }

    private void HydrateProperties(DeploymentAction action, PropertiesDictionary templateProperties)
    {
        // Only keys the action lacks are added, so values from OCL take precedence; for example,
        // template {A:1, B:2} and action {A:9} give {A:9, B:2}.
        foreach (var (key, value) in templateProperties)
        {
            if (!action.Properties.ContainsKey(key))
            {
                action.Properties[key] = value;
            }
        }
    }

    private void HydratePackageReferences(DeploymentAction action, PackageReferenceCollection templatePackages)
    {
        foreach (var templatePackage in templatePackages)
        {
            // A template package is skipped if the action already has a package found by its Id
            // through TryGetByIdOrName, or one whose Name is exactly equal (an ordinal,
            // case-sensitive comparison).
            if (action.Packages.TryGetByIdOrName(templatePackage.Id) is ISuccessResult)
            {
                continue;
            }

            if (action.Packages.Any(p => string.Equals(p.Name, templatePackage.Name)))
            {
                continue;
            }

            // Cloned so that edits to the step's package cannot change the shared lookup
            // entry.
            var packageReference = templatePackage.DeepClone();

            HydratePackageReference(action, packageReference);

            action.Packages.Add(packageReference);
        }
    }

    private void HydratePackageReference(DeploymentAction action, PackageReference templatePackage)
    {
        // Only packages in deferred selection mode take their PackageId and feed from an action
        // parameter.
        if (templatePackage.GetSelectionMode() != PackageSelectionMode.Deferred)
        {
            return;
        }

        // This package property names the action property that holds the package settings as JSON.
        if (!templatePackage.Properties.TryGetValue(SpecialVariables.Action.Package.PackageParameterName, out var packageSettingsVariableName))
        {
            return;
        }

        // If that property is missing or empty, the cloned template values for PackageId and feed
        // stay as they are.
        if (!action.Properties.TryGetValue(packageSettingsVariableName, out var packageSettingsPropertyValue) || string.IsNullOrEmpty(packageSettingsPropertyValue.Value))
        {
            return;
        }

        try
        {
            // Only PackageId and FeedIdOrName are copied from the JSON. Any exception is wrapped
            // in a DomainException naming the parameter, including one raised when the JSON
            // deserializes to null and is then accessed.
            var packageSettings = JsonConvert.DeserializeObject<PackageReference>(
                packageSettingsPropertyValue.Value,
                JsonSerialization.GetBasicWebResponseSerializerSettings());

            templatePackage.PackageId = packageSettings.PackageId;
            templatePackage.FeedIdOrName = packageSettings.FeedIdOrName;
        }
        catch (Exception ex)
        {
            throw new DomainException($"Failed to parse package reference from parameter \"{packageSettingsVariableName}\"", ex);
        }
    }

    private void DehydrateAction(DeploymentAction action, IEnumerable<ActionTemplateLookupItem> actionTemplateLookups)
    {
        if (!action.IsBasedOnStepTemplate())
        {
            return;
        }

        var templateId = action.GetActionTemplateId();
        var templateVersion = action.GetActionTemplateVersion();
        var actionTemplate = actionTemplateLookups.FirstOrDefault(t => t.Id == templateId && t.Version == templateVersion);

        if (actionTemplate == null)
        {
            // Same lookup as in hydration, but this exception carries no message text.
            throw new EntityNotFoundException()
                .WithEntityType<ActionTemplate>()
                .WithData("Id", templateId)
                .WithData("Version", templateVersion);
        }

        // Cleared because hydration restores it from the template.
        action.ActionType = null;

        DehydrateProperties(action, actionTemplate.Properties);
        DehydratePackageReferences(action, actionTemplate.Packages);
    }

    private void DehydrateProperties(DeploymentAction action, PropertiesDictionary templateProperties)
    {
        // These keys stay on the action even when the template defines them.
        var reservedPropertyNames = new[]
        {
            SpecialVariables.Action.Template.Id, SpecialVariables.Action.Template.Version,
            SpecialVariables.Action.RunOnServer
        };
        
        // Every other template key is removed whatever the action's value. For example, template
        // {A:1, B:2} and action {A:9, B:2, C:3} give {C:3}, so overrides are lost too. ToArray
        // collects the keys before any removal runs.
        templateProperties
            .Select(kvp => kvp.Key)
            .Except(reservedPropertyNames)
            .ToArray()
            .Do(key => action.Properties.Remove(key))
            .Done();
    }

    private void DehydratePackageReferences(DeploymentAction action, PackageReferenceCollection templatePackages)
    {
        foreach (var templatePackage in templatePackages)
        {
            // Matches by PackageId alone, unlike hydration. At most one action package, the first
            // match, is removed for each template package.
            var existingReference = action.Packages.FirstOrDefault(p => p.PackageId == templatePackage.PackageId);

            if (existingReference != null)
            {
                action.Packages.Remove(existingReference);
            }
        }
    }

    private async Task<ActionTemplateLookupItem[]> BuildActionTemplateLookup(TinyType<string> entityId, CancellationToken cancellationToken)
    {
        // Loads all templates and all versions with no filter by entity.
        var templates = await actionTemplateDocumentStore.Query().ToListAsync(cancellationToken);
        var templateVersions = await actionTemplateVersionDocumentStore.Query().ToListAsync(cancellationToken);

        var lookups = new List<ActionTemplateLookupItem>();

        // Packages are deep cloned, so conversion and later hydration do not alter the loaded
        // documents' package objects.
        lookups.AddRange(templates.Select(t => new ActionTemplateLookupItem(
            t.Id, t.Version, t.ActionType,
            new PropertiesDictionary(t.Properties),
            new PackageReferenceCollection(t.Packages.Select(p => p.DeepClone())))));
        // Version entries take LatestActionTemplateId as their Id, so an action pinned to an older
        // version is found by the template's Id plus that version number.
        lookups.AddRange(templateVersions.Select(t => new ActionTemplateLookupItem(
            t.LatestActionTemplateId, t.Version, t.ActionType,
            new PropertiesDictionary(t.Properties),
            new PackageReferenceCollection(t.Packages.Select(p => p.DeepClone())))));

        // Failures are only logged; the entries that failed keep their IDs, and matching then
        // needs actions that also hold IDs.
        var mappingFailures = await tinyTypeConverter.TryConvert(entityId, lookups, TinyTypeConversionStrategy.IdToSlug, cancellationToken);

        if (mappingFailures.Any())
        {
            logger.Warning("Encountered {Count} mapping failures when converting action template IDs to slugs, IDs will remain in place", mappingFailures.Count);
        }

        return lookups.ToArray();
    }

    /// <summary>
    /// One template at one version, as stored in the lookup; Id may be a slug after conversion.
    /// </summary>
    public record ActionTemplateLookupItem(string Id, int Version, string ActionType, PropertiesDictionary Properties, PackageReferenceCollection Packages);
}
