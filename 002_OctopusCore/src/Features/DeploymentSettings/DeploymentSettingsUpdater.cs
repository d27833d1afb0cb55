/*
 * Applies the changes carried by a ModifyProjectCommand to an existing deployment settings object
 * in place, and reports whether anything actually changed. Update works in a fixed order:
 * versioning strategy, then connectivity policy, then the simple scalar fields. All of these set
 * one shared modified flag. Most scalar fields go through DetectModifiedValue, so a null in the
 * command keeps the stored value, and an equal value does not count as a change. A donor package
 * named in the command is resolved against the supplied deployment actions before it is compared
 * with the stored one.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentSettings;

public class DeploymentSettingsUpdater : IDeploymentSettingsUpdater
{
    /// <summary>
    /// Returns true only when at least one field was assigned a value that differs from what was
    /// stored.
    /// </summary>
    public bool Update(Model.Projects.DeploymentSettings deploymentSettings, ModifyProjectCommand command,
        IEnumerable<DeploymentAction> deploymentActions)
    {
        var deploymentSettingsIsModified = false;

        // Every call site both receives the value to assign back and folds its change into the
        // shared flag. Assigning back the unchanged current value leaves the object as it was.
        T updateDeploymentSettings<T>(T current, T update)
        {
            var (value, settingsModified) = DetectModifiedValue(current, update);
            deploymentSettingsIsModified |= settingsModified;
            return value;
        }

        void updateVersioningStrategy()
        {
            var resource = command.VersioningStrategy;
            // A null versioning strategy in the command leaves the stored strategy untouched.
            if (resource == null) return;
            
            var donorPackageResource = GetDonorPackage(resource);

            // This check runs before any assignment in Update, so a command carrying both a donor
            // step and a template is rejected before the settings object is modified.
            if (!string.IsNullOrWhiteSpace(donorPackageResource?.DeploymentAction?.Value)
                && !string.IsNullOrWhiteSpace(resource.Template))
            {
                throw new DomainException(
                    "Only one of either a donor package step or a version template may be provided.");
            }

            // Unlike the helper, this compares directly, so a null Template in the command clears
            // a stored template.
            if (resource.Template != deploymentSettings.VersioningStrategy.Template)
            {
                deploymentSettingsIsModified = true;
                deploymentSettings.VersioningStrategy.Template = resource.Template;
            }

            // This is null when the command names no donor step and no legacy step id. The
            // comparison below then clears any stored donor package.
            var donorPackage = GetDeploymentActionPackage(donorPackageResource, deploymentActions);

            if (!Equals(donorPackage, deploymentSettings.VersioningStrategy.DonorPackage))
            {
                deploymentSettingsIsModified = true;
                deploymentSettings.VersioningStrategy.DonorPackage = donorPackage;
            }
        }

        void updateDeploymentConnectivityPolicy()
        {
            var commandPolicy = command.ProjectConnectivityPolicy;
            if (commandPolicy == null) return;

            var depSettingsPolicy = deploymentSettings.ConnectivityPolicy;

            depSettingsPolicy.AllowDeploymentsToNoTargets = updateDeploymentSettings(depSettingsPolicy.AllowDeploymentsToNoTargets,
                commandPolicy.AllowDeploymentsToNoTargets);
            depSettingsPolicy.ExcludeUnhealthyTargets = updateDeploymentSettings(depSettingsPolicy.ExcludeUnhealthyTargets,
                commandPolicy.ExcludeUnhealthyTargets);
            depSettingsPolicy.SkipMachineBehavior = updateDeploymentSettings(depSettingsPolicy.SkipMachineBehavior, commandPolicy.SkipMachineBehavior);

            // A null role set means no change. Otherwise the roles are compared as sets, so a
            // command holding {web, db} against a stored {db, web} does not set the flag.
            if (commandPolicy.TargetRoles == null || commandPolicy.TargetRoles.SetEquals(depSettingsPolicy.TargetRoles))
                return;

            deploymentSettingsIsModified = true;
            depSettingsPolicy.TargetRoles = commandPolicy.TargetRoles.Clone();
        }

        updateVersioningStrategy();
        updateDeploymentConnectivityPolicy();

        deploymentSettings.ReleaseNotesTemplate = updateDeploymentSettings(deploymentSettings.ReleaseNotesTemplate, command.ReleaseNotesTemplate);
        deploymentSettings.DeploymentChangesTemplate = updateDeploymentSettings(deploymentSettings.DeploymentChangesTemplate, command.DeploymentChangesTemplate);

        // Nullable command values are unwrapped only when present. After .Value the helper's null
        // check could no longer tell "not sent" from a real value.
        if (command.DefaultGuidedFailureMode != null)
        {
            deploymentSettings.DefaultGuidedFailureMode = updateDeploymentSettings(deploymentSettings.DefaultGuidedFailureMode,
                command.DefaultGuidedFailureMode.Value);
        }

        if (command.DefaultToSkipIfAlreadyInstalled != null)
        {
            deploymentSettings.DefaultToSkipIfAlreadyInstalled = updateDeploymentSettings(deploymentSettings.DefaultToSkipIfAlreadyInstalled,
                command.DefaultToSkipIfAlreadyInstalled.Value);
        }

        if (command.ForcePackageDownload != null)
        {
            deploymentSettings.ForcePackageDownload = updateDeploymentSettings(deploymentSettings.ForcePackageDownload, command.ForcePackageDownload.Value);
        }

        return deploymentSettingsIsModified;
    }

    /// <summary>
    /// Prefers the donor package's action reference when it has a value. Otherwise it wraps the
    /// legacy step id in a new resource that has no package reference. It returns null when neither
    /// is set.
    /// </summary>
    private static DeploymentActionPackageResource GetDonorPackage(VersioningStrategyResource versioningStrategy)
    {
        if (!string.IsNullOrEmpty(versioningStrategy.DonorPackage?.DeploymentAction?.Value))
        {
            return versioningStrategy.DonorPackage;
        }

        if (string.IsNullOrEmpty(versioningStrategy.LegacyDonorPackageStepId))
        {
            return null;
        }

        return new DeploymentActionPackageResource
        {
            DeploymentAction = DeploymentActionIdOrNameExtensionMethods.ToDeploymentActionIdOrName(versioningStrategy
                .LegacyDonorPackageStepId)
        };
    }

    private static DeploymentActionPackage GetDeploymentActionPackage(
        DeploymentActionPackageResource packageResource, IEnumerable<DeploymentAction> deploymentActions)
    {
        if (packageResource == null)
        {
            return null;
        }

        var deploymentAction = deploymentActions.GetByIdOrName(packageResource.DeploymentAction);
        // The package is looked up only when the action has packages and the command names one.
        // Otherwise the donor refers to the action alone, with a null package id.
        var packageReference = deploymentAction.Packages.Any() && packageResource.PackageReference != null
            ? deploymentAction.Packages.GetByIdOrName(packageResource.PackageReference)
            : null;
        return new DeploymentActionPackage(
            deploymentAction.Id.ToDeploymentActionIdOrName(),
            packageReference?.Id.ToPackageReferenceIdOrName());
    }

    /// <summary>
    /// Returns the value to keep and whether it changed. Update "b" over "a" gives ("b", true);
    /// null over "a" gives ("a", false); "a" over "a" gives ("a", false). For non-nullable value
    /// types the null test never applies, so any unequal value is taken.
    /// </summary>
    public static (T Value, bool Modified) DetectModifiedValue<T>(T current, T update)
        => update == null || EqualityComparer<T>.Default.Equals(current, update)
            ? (current, false)
            : (update, true);
}
