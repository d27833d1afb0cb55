/*
 * Protects the donor package used by the project's release versioning strategy. Validate loads the
 * project's deployment settings and takes the donor package through TryGetDeploymentActionPackage.
 * It pairs the donor step in the new actions with its original, then reports at most one failure:
 * the step was deleted, the step was newly disabled, or the package reference was removed. As a
 * resolved validator, it sees actions after process template expansion.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Persistence;
using Octopus.Data;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects.Updaters.UpdatedActionsValidators;

internal class VersioningStrategyValidator : IResolvedUpdatedActionsValidator
{
    private const string ActionVersioningErrorTemplate = "'{0}' could not be {1} because it is used as part of the release {2} strategy.";
    private const string PackageReferenceErrorTemplate = "Package reference to {0} could not be deleted because it is used for the project's release {1} strategy.";
    private const string Disabled = "disabled";
    private const string Deleted = "deleted";

    private readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;

    public VersioningStrategyValidator(IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore)
    {
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
    }

    public List<ValidationFailure> Validate(ProjectReference projectReference, IReadOnlyList<DeploymentAction> originalActions, IReadOnlyList<DeploymentAction> newActions)
    {
        // Settings are fetched synchronously by the reference's deployment settings id.
        var deploymentSettings = deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, CancellationToken.None).AsSync();
        var errors = new List<ValidationFailure>();

        // Without a donor package there is no versioning strategy to protect, so the result is
        // empty.
        if (!TryGetDeploymentActionPackage(deploymentSettings, out var donorPackage))
            return errors;

        // A null result here is treated below as deletion of the donor step.
        var newDonorPackageAction = newActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);
        // If the original holds no donor step, the update neither removes nor changes it and no
        // error is raised.
        var donorPackageAction = newDonorPackageAction is null 
            ? originalActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId) 
            : originalActions.FirstOrDefault(a => a.IsMatch(newDonorPackageAction.Id.ToDeploymentActionIdOrName()))
              ?? originalActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);
        
        if (donorPackageAction is null)
            return errors;

        // Only the first matching case is reported, in this order: deleted, then newly disabled,
        // then package removed.
        if (newDonorPackageAction is null)
        {
            errors.Add(new ValidationFailure("steps", string.Format(ActionVersioningErrorTemplate, donorPackageAction.Name, Deleted, "versioning")));
        }
        else if (newDonorPackageAction.IsDisabled && !donorPackageAction.IsDisabled)
        {
            errors.Add(new ValidationFailure("steps", string.Format(ActionVersioningErrorTemplate, newDonorPackageAction.Name, Disabled, "versioning")));
        }
        else if(IsPackageBeingRemoved(donorPackage, newDonorPackageAction))
        {
            // The package id comes from the original step because the new step no longer holds the
            // reference.
            var packageReference = donorPackageAction.Packages.GetByIdOrName(donorPackage.PackageReferenceId);
            errors.Add(new ValidationFailure("packages", string.Format(PackageReferenceErrorTemplate, packageReference.PackageId, "versioning")));
        }

        return errors;
    }

    private static bool IsPackageBeingRemoved(DeploymentActionPackage donorPackage, DeploymentAction deploymentAction)
    {
        // For example, a donor with no reference id whose new step has no primary package returns
        // true, which produces a "packages" failure.
        if (donorPackage.PackageReferenceId is null)
        {
            return !deploymentAction.Packages.HasPrimaryPackage;
        }

        return deploymentAction.Packages.TryGetByIdOrName(donorPackage.PackageReferenceId.Value) is IFailureResult;
    }

    private static bool TryGetDeploymentActionPackage(DeploymentSettings settings, out DeploymentActionPackage donorPackage)
    {
        // Null settings leave the donor package null, so the method returns false.
        donorPackage = settings?.VersioningStrategy.DonorPackage;
        return donorPackage != null;
    }
}
