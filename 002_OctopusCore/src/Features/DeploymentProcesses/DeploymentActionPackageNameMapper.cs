/*
 * Converts a deployment action and package pair between its id form and its name form, using the
 * resolved actions of a deployment process. MapToIds looks up the action and package by id or name
 * and returns their ids. The MapToNames overloads go the other way, for one item or for a
 * sequence. If the action cannot be found, the stored references are returned unchanged.
 * Deploy-release actions map to an action name with no package.
 */
using System.Linq;
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Data;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses;

public static class DeploymentActionPackageNameMapper
{
    /// <summary>
    /// The action lookup uses GetByIdOrName, so unlike the name mapping this direction has no
    /// fallback for an unknown action. The package lookup runs only when the action has packages;
    /// otherwise the package side is null.
    /// </summary>
    public static DeploymentActionPackage MapToIds(DeploymentProcess deploymentProcess,
        DeploymentActionPackageResource deploymentActionPackageResource)
    {
        var action = deploymentProcess.GetAllResolvedActions().GetByIdOrName(deploymentActionPackageResource.DeploymentAction);

        var packageReference = action.Packages.Any() ? action.Packages.GetByIdOrName(deploymentActionPackageResource.PackageReference) : null;

        return new(action.Id.ToDeploymentActionIdOrName(), packageReference?.Id.ToPackageReferenceIdOrName());
    }

    public static IList<DeploymentActionPackageResource> MapToNames(DeploymentProcess deploymentProcess,
        IEnumerable<DeploymentActionPackage> deploymentActionPackages)
    {
        return deploymentActionPackages.Select(deploymentActionPackage =>
            MapToNamesOrDefault(deploymentProcess, deploymentActionPackage)).ToList();
    }

    /// <summary>
    /// Same logic as the single-item MapToNames overload; the list overload applies it to each
    /// element.
    /// </summary>
    static DeploymentActionPackageResource MapToNamesOrDefault(DeploymentProcess deploymentProcess, DeploymentActionPackage deploymentActionPackage)
    {
        var action = deploymentProcess.GetAllResolvedActions().GetOrNullByIdOrName(deploymentActionPackage.DeploymentActionId);
        if (action == null)
        {
            return new()
            {
                DeploymentAction = deploymentActionPackage.DeploymentActionId,
                PackageReference = deploymentActionPackage.PackageReferenceId
            };
        }

        return ToNamedResource(action, deploymentActionPackage);
    }

    public static DeploymentActionPackageResource MapToNames(DeploymentProcess deploymentProcess,
        DeploymentActionPackage deploymentActionPackage)
    {
        var action = deploymentProcess.GetAllResolvedActions().GetOrNullByIdOrName(deploymentActionPackage.DeploymentActionId);
        if (action == null)
        {
            return new()
            {
                DeploymentAction = deploymentActionPackage.DeploymentActionId,
                PackageReference = deploymentActionPackage.PackageReferenceId
            };
        }

        return ToNamedResource(action, deploymentActionPackage);
    }

    /// <summary>
    /// Deploy-release actions carry no package reference, so only the action name is set.
    /// </summary>
    static DeploymentActionPackageResource ToNamedResource(DeploymentAction deploymentAction, DeploymentActionPackage deploymentActionPackage)
    {
        if (deploymentAction.IsDeployReleaseAction())
        {
            return new()
            {
                DeploymentAction = deploymentAction.Name.ToDeploymentActionIdOrName(),
            };
        }

        var packageReference = GetPackageReferenceWithHealing(deploymentAction, deploymentActionPackage.PackageReferenceId);

        // A package with a blank or whitespace name, or no package match at all, gives a null
        // PackageReference rather than an empty name.
        return new()
        {
            DeploymentAction = deploymentAction.Name.ToDeploymentActionIdOrName(),
            PackageReference = string.IsNullOrWhiteSpace(packageReference?.Name) ? null : packageReference.Name.ToPackageReferenceIdOrName()
        };
    }

    /// <summary>
    /// Returns null when the action has no packages, when no reference is given, or when the lookup
    /// does not succeed. A reference that no longer matches is dropped instead of raising an error.
    /// </summary>
    static PackageReference? GetPackageReferenceWithHealing(DeploymentAction deploymentAction, PackageReferenceIdOrName packageReferenceId)
    {
        if (deploymentAction.Packages.Any() && packageReferenceId != null)
        {
            if (deploymentAction.Packages.TryGetByIdOrName(packageReferenceId.Value) is ISuccessResult<PackageReference> packageResult)
            {
                return packageResult.Value;
            }
        }

        return null;
    }
}
