/*
 * Fills in missing package versions for a release, validates every package required by the
 * channel's enabled steps, and stores the normalised result on the release. Versions supplied by
 * SpecifiedPackageVersionsRule are appended to the caller's providedPackages list. The combined
 * list is then checked against enabled package and deploy-release actions that apply to the
 * channel. Any failure errors are thrown together as one DomainException. On success the release's
 * selected packages are replaced. Provided packages that match no selected package are logged as
 * warnings and dropped.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    internal static class ReleasePackageVersionsMustBeSpecifiedRule
    {
        public static void CheckAndApplyToRelease(List<SelectedPackage> providedPackages, Release release, Channel channel, DeploymentProcess deploymentProcess, ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory, ILogger logger)
        {
            var allPackages = SpecifiedPackageVersionsRule.CheckAndReturnPackagesToFill(providedPackages, variables, tagTesterFactory, channel, deploymentProcess)
                .Select(package => new SelectedPackage
                {
                    ActionName = package.ActionName,
                    PackageReferenceName = package.PackageReferenceName,
                    Version = package.Version
                })
                .ToList();

            // Mutates the caller's list, so later steps and the caller both see the filled-in
            // packages.
            providedPackages.AddRange(allPackages);

            // Union removes actions present in both sets, and channel filtering uses the same
            // variables and tag tester as the filling step.
            var normalisationResult = ValidateAndNormalisePackages(
                deploymentProcess
                    .GetEnabledPackageActions()
                    .Union(deploymentProcess.GetEnabledDeployReleaseActions())
                    .Where(pack => pack.AppliesToChannel(channel, variables, tagTesterFactory))
                    .ToArray(),
                providedPackages
            );

            var errors = CollateErrors(normalisationResult);
            if (errors.Any())
            {
                // All errors are reported at once, one per line, rather than stopping at the
                // first.
                throw new DomainException(string.Join(System.Environment.NewLine, errors));
            }
            if (normalisationResult is ISuccessResult<IReadOnlyList<PackageStepVersion>> successResult)
            {
                // Clear then AddRange replaces the old selection entirely; a result that is
                // neither success nor failure leaves it untouched.
                release.SelectedPackages.Clear();
                release.SelectedPackages.AddRange(successResult.Value);
            }

            var availablePackageReferences = release.SelectedPackages
                .Select(x => (x.ActionName, x.PackageReferenceName))
                .ToHashSet();
            // A null PackageReferenceName on a provided package is compared as an empty string.
            var orphanedPackageReferences = providedPackages.Where(providedPackage => !availablePackageReferences.Contains((providedPackage.ActionName, providedPackage.PackageReferenceName ?? string.Empty)));
            foreach (var orphanedReference in orphanedPackageReferences)
            {
                logger.Warning("For Release {ReleaseVersion} in Project {ProjectId}: Package ({ActionName}, {PackageReferenceName}, {PackageVersion}) was provided but does not match any required packages in the deployment processes. This package will not be stored on the release.",
                    release.Version, release.ProjectId, orphanedReference.ActionName, orphanedReference.PackageReferenceName ?? string.Empty, orphanedReference.Version);
            }
        }

        private static List<string> CollateErrors(params IResult<IReadOnlyList<PackageStepVersion>>[] packageNormalisationResults)
        {
            var allErrors = new List<string>();
            foreach (var packageNormalisationResult in packageNormalisationResults)
            {
                // A null result is not an IFailureResult, so it adds no errors.
                if (packageNormalisationResult is IFailureResult failureResult)
                {
                    allErrors.AddRange(failureResult.Errors);
                }
            }
            return allErrors;
        }

        static IResult<IReadOnlyList<PackageStepVersion>> ValidateAndNormalisePackages(IReadOnlyList<DeploymentAction> actionsRequiringPackages, List<SelectedPackage> providedPackages)
        {
            if (actionsRequiringPackages == null)
            {
                return null;
            }

            return PackageValidatorAndNormaliser.ValidateAndNormalisePackagesForProcess(actionsRequiringPackages, providedPackages);
        }
    }
}
