/*
 * Rejects an update to a project's deployment actions that would break the donor package used by
 * the release versioning strategy. Validate loads the project's deployment settings and locates
 * the donor step in the new and original action lists. It then reports whether that step was
 * deleted, newly disabled, or lost the donor package reference. The three checks are exclusive, so
 * at most one failure is returned.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

using FluentValidation.Results;
using Octopus.TinyTypes;

class VersioningStrategyValidator : IResolvedUpdatedActionsValidator
{
    /// <summary>
    /// The placeholders are the action name, deleted or disabled, and the strategy kind. For
    /// example, an enabled step named Deploy web that becomes disabled yields: 'Deploy web' could
    /// not be disabled because it is used as part of the release versioning strategy.
    /// </summary>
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
        // Blocks on the async load without a cancellation token, because Validate itself is
        // synchronous.
        var deploymentSettings = deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, CancellationToken.None).AsSync();
        var errors = new List<ValidationFailure>();

        // When the settings have no donor package, there is nothing to protect, and the empty list
        // is returned.
        if (!TryGetDeploymentActionPackage(deploymentSettings, out var donorPackage)) return errors;

        var newDonorPackageAction = newActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);
        // When the donor step still exists it is matched in the original list by its id, so a
        // renamed step is still found; a new step under the donor's name falls back to the name.
        var originalDonorPackageAction = newDonorPackageAction == null
            ? originalActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId)
            : originalActions.FirstOrDefault(a => a.IsMatch(newDonorPackageAction.Id.ToDeploymentActionIdOrName()))
              ?? originalActions.GetOrNullByIdOrName(donorPackage.DeploymentActionId);

        // The original holds no donor step, so the update neither removes nor changes it.
        if (originalDonorPackageAction == null) return errors;

        if (newDonorPackageAction == null)
        {
            errors.Add(new ValidationFailure("steps", string.Format(ActionVersioningErrorTemplate, originalDonorPackageAction.Name, Deleted, "versioning")));
        }
        else if (newDonorPackageAction.IsDisabled && !originalDonorPackageAction.IsDisabled)
        {
            // Only a transition from enabled to disabled fails; a donor step that was already
            // disabled may stay disabled.
            errors.Add(new ValidationFailure("steps", string.Format(ActionVersioningErrorTemplate, newDonorPackageAction.Name, Disabled, "versioning")));
        }
        else if (IsPackageBeingRemoved(donorPackage, newDonorPackageAction))
        {
            // The package id for the message is read from the original action, since the new
            // action has lost the reference.
            var packageReference = originalDonorPackageAction.Packages.GetByIdOrName(donorPackage.PackageReferenceId);
            errors.Add(new ValidationFailure("packages", string.Format(PackageReferenceErrorTemplate, packageReference.PackageId, "versioning")));
        }

        return errors;
    }

    /// <summary>
    /// A null PackageReferenceId means the donor is the primary package, so removal means no
    /// primary package remains. Otherwise, removal means the id-or-name lookup returns a failure
    /// result.
    /// </summary>
    private static bool IsPackageBeingRemoved(DeploymentActionPackage donorPackage, DeploymentAction deploymentAction)
    {
        return donorPackage.PackageReferenceId == null
            ? !deploymentAction.Packages.HasPrimaryPackage
            : deploymentAction.Packages.TryGetByIdOrName(donorPackage.PackageReferenceId.Value) is IFailureResult;
    }

    /// <summary>
    /// Null settings give false through the null-conditional operator, as does a strategy without a
    /// donor package.
    /// </summary>
    private static bool TryGetDeploymentActionPackage(DeploymentSettings settings, out DeploymentActionPackage donorPackage)
    {
        donorPackage = settings?.VersioningStrategy.DonorPackage;
        return donorPackage != null;
    }
}
