/*
 * Checks the package versions chosen for a deployment process and turns them into one
 * PackageStepVersion per action package reference. Duplicate and missing selections are gathered
 * as messages first, and only when there are none are the selections mapped onto the actions'
 * package references, looked up by action name and reference name.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Packages;

public static class PackageValidatorAndNormaliser
{
    public static IResult<IReadOnlyList<PackageStepVersion>> ValidateAndNormalisePackagesForProcess(
        IReadOnlyList<DeploymentAction> actionsRequiringPackages,
        IReadOnlyList<SelectedPackage> providedPackages)
    {
        // Duplicates are checked before normalising because the map built there with ToDictionary
        // would throw on a repeated action and reference pair; any errors come back together in a
        // single Failed result.
        var validationErrors = ValidateNoDuplicatePackages(providedPackages);
        validationErrors.AddRange(ValidateNoMissingPackages(actionsRequiringPackages, providedPackages));

        return validationErrors.Any()
            ? Result<IReadOnlyList<PackageStepVersion>>.Failed(validationErrors)
            : Result<IReadOnlyList<PackageStepVersion>>.Success(
                NormalisePackages(actionsRequiringPackages, providedPackages));
    }

    static IReadOnlyList<PackageStepVersion> NormalisePackages(
        IReadOnlyList<DeploymentAction> actionsRequiringPackages,
        IReadOnlyList<SelectedPackage> providedPackages)
    {
        var providedPackagesVersionMap = providedPackages.ToDictionary(x => new ActionPackageReference(x.ActionName, x.PackageReferenceName), x => x.Version);

        // Each package of each remaining action yields one entry, and the indexer lookup relies on
        // validation having already found a provided selection for that pair.
        return actionsRequiringPackages
            .Where(action => !IsActionRequiringExecutionContainerButNoOtherPackages(action))
            .SelectMany(action => action.Packages.Select(package => new ActionPackageReference(action.Name, package.Name)))
            .Select(actionPackageReference => new PackageStepVersion(actionPackageReference.ActionName, actionPackageReference.PackageReferenceName, providedPackagesVersionMap[actionPackageReference]))
            .ToList();
    }

    /// <summary>
    /// True only when the action has a container with a non-empty image and lists no packages of
    /// its own.
    /// </summary>
    static bool IsActionRequiringExecutionContainerButNoOtherPackages(DeploymentAction action)
    {
        return action.Container != null && !action.Container.Image.IsNullOrEmpty() && action.Packages.None();
    }

    static List<string> ValidateNoMissingPackages(IReadOnlyList<DeploymentAction> actionsRequiringPackages,
        IReadOnlyList<SelectedPackage> providedPackages)
    {
        // Selections with a null or empty version count as not provided, and a null reference name
        // is treated as empty.
        var providedActionPackageReferences = providedPackages
            .Where(package => !package.Version.IsNullOrEmpty())
            .Select(package => new ActionPackageReference(package.ActionName, package.PackageReferenceName ?? string.Empty))
            .ToHashSet();

        // For example, action Deploy needing packages named "" and "web", with only "web" given a
        // version, yields the step-level message for Deploy's unnamed package.
        return actionsRequiringPackages
            .Where(action => !IsActionRequiringExecutionContainerButNoOtherPackages(action))
            .SelectMany(action => action.Packages.Select(package => new ActionPackageReference(action.Name, package.Name)))
            .Where(package => !providedActionPackageReferences.Contains(package))
            .Select(package => package.PackageReferenceName.IsNullOrEmpty()
                ? $"No package version was specified for the step '{package.ActionName}'"
                : $"No package version was specified for {package.ActionName}:{package.PackageReferenceName}")
            .ToList();
    }

    static List<string> ValidateNoDuplicatePackages(IEnumerable<SelectedPackage> providedPackages)
    {
        // Gives one message per action and reference pair selected more than once, however many
        // times it repeats.
        return providedPackages
            .GroupBy(package => new ActionPackageReference(package.ActionName, package.PackageReferenceName))
            .Where(group => group.Count() > 1)
            .Select(group => group.Key.PackageReferenceName.IsNullOrEmpty()
                ? $"More than one package version was specified for the step '{group.Key.ActionName}'"
                : $"More than one package version was specified for {group.Key.ActionName}:{group.Key.PackageReferenceName}")
            .ToList();
    }
}
