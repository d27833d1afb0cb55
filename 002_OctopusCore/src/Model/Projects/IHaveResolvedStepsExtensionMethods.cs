/*
 * Splits a process's resolved steps into those that run before package acquisition and those that
 * run after it, and derives numbering, target roles and filtered action lists from the same
 * resolved steps. The split needs a map from action id to Git source reference paths, which
 * GetResolvedGitSourceReferencePaths builds from step package input schemas. Post-acquisition
 * steps are the resolved steps minus the pre-acquisition prefix. Action lookups and the filtered
 * lists go through GetAllResolvedEnabledActions, so disabled actions are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Variables;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Model.Projects;

public static class IHaveResolvedStepsExtensionMethods
{
    public static IReadOnlyList<DeploymentStep> GetResolvedPostAcquisitionSteps(this IHaveResolvedSteps process,
                                                                                DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths)
    {
        // Relies on the pre-acquisition list always being a leading run of the resolved steps, so
        // skipping its count leaves exactly the rest.
        return process.GetResolvedSteps().Skip(process.GetResolvedPreAcquisitionSteps(gitSourceReferencePaths).Count).ToList();
    }

    public static IReadOnlyList<DeploymentStep> GetResolvedPreAcquisitionSteps(this IHaveResolvedSteps process, DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths)
    {
        var allSteps = process.GetResolvedSteps();

        // The first step that needs packages is one marked AfterPackageAcquisition, or one with an
        // enabled action that counts as a dependency action given its Git source reference paths
        // (none for actions not from a step package).
        var firstPackageStep = allSteps.FirstOrDefault(step =>
        {
            if (step.PackageRequirement == DeploymentStepPackageRequirement.AfterPackageAcquisition)
                return true;

            return step.Actions.Any(action => !action.IsDisabled && action.IsDependencyAction(action.IsFromStepPackage()
                ? gitSourceReferencePaths.GetGitSourceReferencePaths(action.Id.ToDeploymentActionId())
                : Array.Empty<string>()));
        });

        // If no step needs packages, every resolved step counts as pre-acquisition.
        if (firstPackageStep == null)
            return allSteps;

        var index = allSteps.ToList().IndexOf(firstPackageStep);

        var packageStepIndex = index;

        // Steps that start with the previous step run in parallel with it, so the walk moves back
        // to the head of that parallel group; the head and everything after it fall after
        // acquisition. For example, with [A, B, C], where C starts with previous and needs
        // packages, the walk stops at B and the result is [A].
        while (packageStepIndex > 0 && allSteps[packageStepIndex].StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
        {
            if (allSteps[packageStepIndex].PackageRequirement == DeploymentStepPackageRequirement.BeforePackageAcquisition)
            {
                // A step in the group that explicitly needs to run before acquisition stops the
                // walk, and the split falls just before the first package step. With [A, B, C],
                // where B and C start with previous and B is BeforePackageAcquisition, the result
                // is [A, B].
                return allSteps.Take(index).ToList();
            }
            packageStepIndex -= 1;
        }

        // If the walk reaches index 0, the whole group starts at the first step, and the result is
        // empty.
        return allSteps.Take(packageStepIndex).ToList();
    }

    /// <summary>
    /// Maps every resolved action id to the Git source reference paths read from its step package
    /// input schema; actions not from a step package map to an empty array.
    /// </summary>
    public static DeploymentActionGitSourceReferencePathCollection GetResolvedGitSourceReferencePaths(this IHaveResolvedSteps process, IStepPackageInputSchemaQuery stepPackageInputSchemaQuery)
    {
        var result = new DeploymentActionGitSourceReferencePathCollection();

        foreach (var deploymentAction in process.GetAllResolvedActions())
        {
            result[deploymentAction.Id.ToDeploymentActionId()] = deploymentAction.IsFromStepPackage()
                ? stepPackageInputSchemaQuery.GetGitSourceReferencePaths(deploymentAction.StepPackageId!, deploymentAction.StepPackageVersion!, deploymentAction.Inputs!)
                : Array.Empty<string>();
        }

        return result;
    }

    public static ReferenceCollection GetTargetRoles(this IHaveResolvedSteps process,
                                                     string deploymentActionId,
                                                     ReadOnlyVariableCollection variables,
                                                     BaseTagTesterFactory tagTesterFactory)
    {
        // Finds the step that owns the action by id alone; SingleOrDefault throws if more than one
        // resolved step contains that id.
        var step = process.GetResolvedSteps().SingleOrDefault(s => s.Actions.Any(a => a.Id == deploymentActionId));
        if (step == null)
            throw new ArgumentException("Could not find an action with id " + deploymentActionId);

        var action = process.FindResolvedAction(deploymentActionId);
        // The lookup below ignores disabled actions, so a disabled action yields an empty role
        // collection instead of an error.
        if (action == null) return new ReferenceCollection();

        // Step properties are copied over the action's own properties, so a target roles value on
        // the step wins over one on the action.
        var actionProperties = new PropertiesDictionary(action.Properties);
        foreach (var kv in step.Properties)
            actionProperties[kv.Key] = kv.Value;

        var variablesToEvaluate = new VariableCollection();

        if (actionProperties.TryGetValue(SpecialVariables.Action.TargetRoles, out var targetRoles))
        {
            // An expression is evaluated against the given variables in the action's scope; a
            // literal value is put into an empty, unscoped collection and read back as a list of
            // strings.
            if (targetRoles.Value.IsAnOctostacheExpression())
                return EvaluateTargetRoles(variables, targetRoles, action.Id, tagTesterFactory);
            else
                variablesToEvaluate.Add(SpecialVariables.Action.TargetRoles, targetRoles);
        }

        return new ReferenceCollection(variablesToEvaluate.ToDictionary(new ScopeScenario(new ScopeSpecification()), tagTesterFactory).GetStrings(SpecialVariables.Action.TargetRoles));
    }

    /// <summary>
    /// Splits the evaluated text on commas and drops only blank entries; the other entries are not
    /// trimmed, so "web, db" gives "web" and " db".
    /// </summary>
    static ReferenceCollection EvaluateTargetRoles(ReadOnlyVariableCollection variables, PropertyValue targetRoles, string actionId, BaseTagTesterFactory tagTesterFactory)
    {
        return new ReferenceCollection(variables
            .CreateVariableDictionaryScopedToTemplateContext(actionId, tagTesterFactory)
            .Evaluate(targetRoles.Value)
            .Split(',')
            .Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    public static DeploymentAction FindResolvedAction(this IHaveResolvedSteps process, string deploymentActionId)
    {
        if (deploymentActionId == null) throw new ArgumentNullException("deploymentActionId");
        // Throws on a null id and matches enabled actions by either id or name.
        return process.GetAllResolvedEnabledActions().GetOrNullByIdOrName(deploymentActionId.ToDeploymentActionIdOrName());
    }

    /// <summary>
    /// Returns the step's 1-based position formatted with "n0", so index 0 gives "1", and large
    /// numbers get the current culture's group separators.
    /// </summary>
    public static string GetResolvedStepNumber(this IHaveResolvedSteps process, string stepId)
    {
        var allSteps = process.GetResolvedSteps();
        for (var index = 0; index < allSteps.Count; index++)
        {
            if (allSteps[index].Id == stepId)
                return $"{index + 1:n0}";
        }

        throw new KeyNotFoundException("No step with ID " + stepId + " could be found.");
    }

    public static string GetResolvedActionNumber(this IHaveResolvedSteps process, DeploymentAction action)
    {
        var allSteps = process.GetResolvedSteps();
        for (var stepIndex = 0; stepIndex < allSteps.Count; stepIndex++)
        {
            var step = allSteps[stepIndex];
            // A step with one action shares the step's number, such as "3"; in a step with several
            // actions, the second action is numbered "3.2". A step with no actions is passed over.
            if (step.Actions.Count == 1)
            {
                if (step.Actions[0].Id == action.Id)
                    return $"{stepIndex + 1:n0}";
            }
            else
            {
                for (var actionIndex = 0; actionIndex < step.Actions.Count; actionIndex++)
                    if (step.Actions[actionIndex].Id == action.Id)
                        return $"{stepIndex + 1:n0}.{actionIndex + 1:n0}";
            }
        }

        throw new KeyNotFoundException("No action with ID " + action.Id + " could be found.");
    }

    /// <summary>
    /// These helpers filter only enabled actions from the resolved steps.
    /// </summary>
    public static IReadOnlyList<DeploymentAction> GetEnabledPackageActions(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().Where(s => s.IsPackageAction()).ToList();
    }

    public static IReadOnlyList<DeploymentAction> GetEnabledActionsWithExternalGitRepositoryDependency(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().GetActionsWithExternalGitRepositoryDependency();
    }

    public static IReadOnlyList<DeploymentAction> GetEnabledActionsWithProjectGitRepositoryDependency(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().GetActionsWithProjectGitRepositoryDependency();
    }

    public static IReadOnlyList<DeploymentAction> GetEnabledActionsFromStepPackages(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().GetActionsFromStepPackages();
    }

    public static IReadOnlyList<DeploymentAction> GetEnabledActionsWithProjectGitRepositoryHelmValues(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().GetEnabledActionsWithProjectGitRepositoryHelmValues();
    }

    public static IList<DeploymentAction> GetEnabledDeployReleaseActions(this IHaveResolvedSteps process)
    {
        return process.GetAllResolvedEnabledActions().Where(s => s.IsDeployReleaseAction()).ToList();
    }
}
