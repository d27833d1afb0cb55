/*
 * Protects the step and package that trigger automatic release creation. When the project has
 * auto-create on and a trigger package set, Validate pairs the trigger step in the new actions
 * with its original. It then reports at most one failure: the step was deleted, the step was newly
 * disabled, or the step lost the trigger package reference. It reads everything from the project
 * on the reference and needs no store.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

internal class ReleaseCreationSetupValidator : IUpdatedActionsValidator
{
    /// <summary>
    /// {0} takes the step name, {1} a past participle and {2} a verb, filled from the constants
    /// below.
    /// </summary>
    private const string ActionReleaseErrorTemplate = "'{0}' could not be {1} because it is used as the trigger for Automatic Release Creation. To {2} this step you first need to disable Automatic Release Creation or choose another step as the trigger.";
    private const string PackageReferenceErrorTemplate = "Package reference to {0} could not be deleted because it is used for the project's release {1} strategy.";

    private const string Disable = "disable";
    private const string Disabled = "disabled";
    private const string Delete = "delete";
    private const string Deleted = "deleted";

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        var project = projectReference.Project;
        var errors = new List<ValidationFailure>();

        // The check runs only if auto-create is on and a trigger package is set, so the
        // dereference below always has a strategy and package.
        if (!project.AutoCreateRelease || project.ReleaseCreationStrategy?.ReleaseCreationPackage == null)
            return errors;

        var releaseCreationPackage = project.ReleaseCreationStrategy.ReleaseCreationPackage;
        // A null result here is treated below as deletion of the trigger step.
        var newReleaseCreationStrategyAction = newActions.GetOrNullByIdOrName(releaseCreationPackage.DeploymentActionId);
        // When the new step exists, the original is matched first by the new step's id, so a
        // renamed step pairs with itself, and otherwise by the package's action id or name.
        var originalReleaseCreationStrategyAction = newReleaseCreationStrategyAction is null
            ? originalActions.GetByIdOrName(releaseCreationPackage.DeploymentActionId)
            : originalActions.FirstOrDefault(a => a.IsMatch(newReleaseCreationStrategyAction.Id.ToDeploymentActionIdOrName()))
              ?? originalActions.GetOrNullByIdOrName(releaseCreationPackage.DeploymentActionId);

        // A new step under the package step's name replaces nothing that the original held.
        if (originalReleaseCreationStrategyAction is null)
            return errors;

        // Only the first matching case is reported, checked in this order: deleted, then newly
        // disabled, then package removed.
        if (newReleaseCreationStrategyAction is null)
        {
            errors.Add(new ValidationFailure("steps", string.Format(ActionReleaseErrorTemplate, originalReleaseCreationStrategyAction.Name, Deleted, Delete)));
        }
        else if (newReleaseCreationStrategyAction.IsDisabled && !originalReleaseCreationStrategyAction.IsDisabled)
        {
            errors.Add(new ValidationFailure("steps", string.Format(ActionReleaseErrorTemplate, newReleaseCreationStrategyAction.Name, Disabled, Disable)));
        }
        else if(newReleaseCreationStrategyAction.Packages.TryGetByIdOrName(releaseCreationPackage.PackageReferenceId?.Value) is Octopus.Data.IFailureResult)
        {
            // The package id comes from the original step, since the new step no longer resolves
            // the reference.
            var releaseCreationPackageReference = originalReleaseCreationStrategyAction.Packages.GetByIdOrName(releaseCreationPackage.PackageReferenceId);
            errors.Add(new ValidationFailure("packages", string.Format(PackageReferenceErrorTemplate, releaseCreationPackageReference.PackageId, "creation")));
        }

        return errors;
    }
}
