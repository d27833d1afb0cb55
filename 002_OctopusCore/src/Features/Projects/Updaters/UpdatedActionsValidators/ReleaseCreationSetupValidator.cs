/*
 * Stops an update from breaking automatic release creation. When the project auto-creates releases
 * from a chosen package, the validator finds the step holding that package in both the new and the
 * original actions. It reports at most one failure: the step was deleted, the step was newly
 * disabled, or the step lost the package reference. Projects without auto-creation or without a
 * creation package pass unchecked.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using Octopus.Data;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;

class ReleaseCreationSetupValidator : IUpdatedActionsValidator
{
    /// <summary>
    /// The placeholders take the step name, a past-tense verb and a present-tense verb, for example
    /// Deleted and Delete.
    /// </summary>
    const string ActionReleaseErrorTemplate = "'{0}' could not be {1} because it is used as the trigger for Automatic Release Creation. To {2} this step you first need to disable Automatic Release Creation or choose another step as the trigger.";
    const string PackageReferenceErrorTemplate = "Package reference to {0} could not be deleted because it is used for the project's release {1} strategy.";
    const string Disable = "disable";
    const string Disabled = "disabled";
    const string Delete = "delete";
    const string Deleted = "deleted";

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var project = projectReference.Project;
        var result = new List<ValidationFailure>();

        // Skips when auto-create is off or no creation package is set; there is nothing to check
        // then.
        if (!project.AutoCreateRelease || project.ReleaseCreationStrategy?.ReleaseCreationPackage == null)
            return result;

        // The strategy and its package are both set here.
        var releaseCreationPackage = project.ReleaseCreationStrategy.ReleaseCreationPackage;

        var newReleaseCreationStrategyAction = newActions.GetOrNullByIdOrName(releaseCreationPackage.DeploymentActionId);
        // If the step is gone from the new actions, it is looked up in the originals by
        // id-or-name. Otherwise the original is matched through the new step's Id first, falling
        // back to id-or-name.
        var originalReleaseCreationStrategyAction = newReleaseCreationStrategyAction == null
            ? originalActions.GetByIdOrName(releaseCreationPackage.DeploymentActionId)
            : originalActions.FirstOrDefault(a => a.IsMatch(newReleaseCreationStrategyAction.Id.ToDeploymentActionIdOrName()))
              ?? originalActions.GetOrNullByIdOrName(releaseCreationPackage.DeploymentActionId);

        // A new step under the package step's name replaces nothing that the original held.
        if (originalReleaseCreationStrategyAction == null)
            return result;

        if (newReleaseCreationStrategyAction == null)
        {
            // Example: the creation package lives on step 'Build' and the update removes that
            // step. The failure says 'Build' could not be deleted and tells the user to disable
            // Automatic Release Creation first.
            result.Add(new ValidationFailure("steps", string.Format(ActionReleaseErrorTemplate, originalReleaseCreationStrategyAction.Name, Deleted, Delete)));
        }
        else if (newReleaseCreationStrategyAction.IsDisabled && !originalReleaseCreationStrategyAction.IsDisabled)
        {
            // Only a change from enabled to disabled is reported, so a step that was already
            // disabled can still be saved.
            result.Add(new ValidationFailure("steps", string.Format(ActionReleaseErrorTemplate, newReleaseCreationStrategyAction.Name, Disabled, Disable)));
        }
        else if (newReleaseCreationStrategyAction.Packages.TryGetByIdOrName(releaseCreationPackage.PackageReferenceId?.Value) is IFailureResult)
        {
            // This branch is reached when the step survives and stays enabled but its package
            // reference cannot be found; a null reference id is passed to the lookup as null. The
            // package id for the message is taken from the original step.
            var originalPackage = originalReleaseCreationStrategyAction.Packages.GetByIdOrName(releaseCreationPackage.PackageReferenceId);
            result.Add(new ValidationFailure("packages", string.Format(PackageReferenceErrorTemplate, originalPackage.PackageId, "creation")));
        }

        return result;
    }
}
