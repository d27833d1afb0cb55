/*
 * Works on a process's own Steps list, as opposed to resolved steps: splits the list around
 * package acquisition, maps action ids to Git source reference paths, and finds enabled actions by
 * id or name. The split uses the same rules as the resolved-step version, and post-acquisition
 * steps are whatever follows the pre-acquisition prefix. StepsMatchExtensionMethods dispatches on
 * the concrete process type, which here is either a deployment process or a runbook process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects;

public static class IHaveStepsExtensionMethods
{
    public static IReadOnlyList<DeploymentStep> GetPostAcquisitionSteps(this IHaveSteps process, DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths)
    {
        // Correct only because GetPreAcquisitionSteps always returns a leading run of Steps.
        return process.Steps.Skip(process.GetPreAcquisitionSteps(gitSourceReferencePaths).Count).ToList();
    }

    public static IReadOnlyList<DeploymentStep> GetPreAcquisitionSteps(this IHaveSteps process, DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths)
    {
        // A step needs packages if it is marked AfterPackageAcquisition, or if an enabled action
        // in it is a dependency action given its Git source reference paths.
        var firstPackageStep = process.Steps.FirstOrDefault(step =>
        {
            if (step.PackageRequirement == DeploymentStepPackageRequirement.AfterPackageAcquisition)
                return true;

            return step.Actions.Any(action => !action.IsDisabled && action.IsDependencyAction(action.IsFromStepPackage()
                ? gitSourceReferencePaths.GetGitSourceReferencePaths(action.Id.ToDeploymentActionId())
                : Array.Empty<string>()));
        });

        if (firstPackageStep == null)
            return process.Steps;
        var index = process.Steps.ToList().IndexOf(firstPackageStep);

        var packageStepIndex = index;

        // Walks back through steps that start with the previous step to the head of their parallel
        // group, which then runs after acquisition with the rest of the group; a
        // BeforePackageAcquisition step in the group stops the walk and the split falls just
        // before the first package step.
        while (packageStepIndex > 0 && process.Steps[packageStepIndex].StartTrigger == DeploymentStepStartTrigger.StartWithPrevious)
        {
            if (process.Steps[packageStepIndex].PackageRequirement == DeploymentStepPackageRequirement.BeforePackageAcquisition)
            {
                return process.Steps.Take(index).ToList();
            }

            packageStepIndex -= 1;
        }

        return process.Steps.Take(packageStepIndex).ToList();
    }

    /// <summary>
    /// Actions not from a step package map to an empty array, so every action id in AllActions gets
    /// an entry.
    /// </summary>
    public static DeploymentActionGitSourceReferencePathCollection GetGitSourceReferencePaths(this IHaveSteps process, IStepPackageInputSchemaQuery stepPackageInputSchemaQuery)
    {
        var result = new DeploymentActionGitSourceReferencePathCollection();

        foreach (var deploymentAction in process.AllActions)
        {
            result[deploymentAction.Id.ToDeploymentActionId()] = deploymentAction.IsFromStepPackage()
                ? stepPackageInputSchemaQuery.GetGitSourceReferencePaths(deploymentAction.StepPackageId!, deploymentAction.StepPackageVersion!, deploymentAction.Inputs!)
                : Array.Empty<string>();
        }

        return result;
    }

    public static DeploymentAction FindAction(this IHaveSteps process, string deploymentActionId)
    {
        if (deploymentActionId == null) throw new ArgumentNullException("deploymentActionId");
        // Disabled actions are never found, and the id is matched by either id or name.
        return process.AllEnabledActions.GetOrNullByIdOrName(deploymentActionId.ToDeploymentActionIdOrName());
    }
}

public static class StepsMatchExtensionMethods
{
    /// <summary>
    /// Wraps each Action delegate as a function returning a dummy true, so the type dispatch lives
    /// only in Match.
    /// </summary>
    public static void Switch(this IHaveSteps process, Action<DeploymentProcess> deploymentProcessAction, Action<RunbookProcess> runbookProcessAction)
    {
        process.Match(d =>
            {
                deploymentProcessAction(d);
                return true;
            },
            o =>
            {
                runbookProcessAction(o);
                return true;
            });
    }

    public static T Match<T>(this IHaveSteps process, Func<DeploymentProcess, T> deploymentProcessAction, Func<RunbookProcess, T> runbookProcessAction)
    {
        // Any process type other than DeploymentProcess or RunbookProcess throws
        // ArgumentOutOfRangeException.
        return process switch
        {
            DeploymentProcess deploymentProcess => deploymentProcessAction(deploymentProcess),
            RunbookProcess runbookProcess => runbookProcessAction(runbookProcess),
            _ => throw new ArgumentOutOfRangeException(nameof(process))
        };
    }
}
