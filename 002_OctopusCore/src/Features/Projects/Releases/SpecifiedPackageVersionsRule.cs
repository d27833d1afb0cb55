/*
 * Works out which package versions are fixed on the process steps and must be added to a release,
 * and rejects caller-provided versions that contradict them. It takes the enabled package actions
 * that apply to the channel and collects each package with a non-empty version set on the step. It
 * compares these with the provided packages that carry a version. Any provided entry that matches
 * a step package under action and package-reference equality but has a different version is
 * reported, and all such conflicts are joined into one DomainException, one per line. Otherwise,
 * the step-fixed versions that the caller did not already supply are returned for filling in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Packages;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Features.Projects.Releases
{
    internal static class SpecifiedPackageVersionsRule
    {
        public static IReadOnlyList<PackageStepVersion> CheckAndReturnPackagesToFill(List<SelectedPackage> providedPackages, ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory, Channel channel, IProcess process)
        {
            // With a null channel, every enabled package action counts; otherwise only actions
            // that apply to the channel under the given variables and tag testers.
            var packagesWithVersions = PackagesWithVersions(ActionsRequiringPackages(process, variables, tagTesterFactory, channel));
            
            var providedActionPackageReferences = GetProvidedActionPackageReferences(providedPackages);
            
            var validationResult = ValidateNotProvidedForPackagesWithVersions(packagesWithVersions, providedActionPackageReferences);
            if (validationResult.Any())
                throw new DomainException(string.Join(System.Environment.NewLine, validationResult));

            // Contains uses the base ActionPackageReference equality, because Version is not
            // compared. A step package whose provided entry has the same version is therefore left
            // out rather than filled in twice.
            var providedActionPackageReferencesSet = providedActionPackageReferences.ToHashSet();
            
            return packagesWithVersions
                .Where(package => !providedActionPackageReferencesSet.Contains(package))
                .Select(package => new PackageStepVersion(package.ActionName, package.PackageReferenceName, package.Version))
                .ToList();
        }
        
        static IReadOnlyList<DeploymentAction> ActionsRequiringPackages(IProcess deploymentProcess, ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory, Channel channel)
        {
            return deploymentProcess.GetEnabledPackageActions()
                .Where(action => channel == null || action.AppliesToChannel(channel, variables, tagTesterFactory))
                .ToArray();
        }
        
        private static IReadOnlyList<ActionPackageReferenceWithVersion> PackagesWithVersions(IReadOnlyList<DeploymentAction> actionsRequiringPackages)
        {
            // Packages whose step version is null or empty are not fixed by the step and are
            // excluded from both the conflict check and the result.
            return actionsRequiringPackages
                .SelectMany(action => action.Packages.Where(package => !package.Version.IsNullOrEmpty())
                    .Select(package => new ActionPackageReferenceWithVersion(action.Name, package.Name, package.Version)))
                .ToList();
        }
         
        static IReadOnlyList<ActionPackageReferenceWithVersion> GetProvidedActionPackageReferences(IReadOnlyList<SelectedPackage> providedPackages)
        {
            // Provided packages without a version are dropped, so they can never conflict. A null
            // reference name becomes an empty string so it can be compared with step package
            // names.
            return providedPackages
                .Where(package => !package.Version.IsNullOrEmpty())
                .Select(package => new ActionPackageReferenceWithVersion(package.ActionName, package.PackageReferenceName ?? string.Empty, package.Version))
                .ToList();
        }

        private static List<string> ValidateNotProvidedForPackagesWithVersions(IReadOnlyList<ActionPackageReferenceWithVersion> packagesWithVersions, IReadOnlyList<ActionPackageReferenceWithVersion> providedActionPackageReferences)
        {
            // Passing through a HashSet first collapses provided entries that are equal under base
            // equality, so ToDictionary cannot throw on duplicate keys. If two provided entries
            // differ only in version, only the one kept by the set is compared.
            var providedActionPackageReferenceDictionary = providedActionPackageReferences.ToHashSet()
                .ToDictionary(apr => apr, apr => apr);

            // Example: the step "Deploy" fixes package "web" at 1.2.0. A provided "Deploy:web" at
            // 1.3.0 produces the second message here, while a provided 1.2.0 passes and is
            // filtered out of the result.
            return packagesWithVersions
                .Where(package => providedActionPackageReferenceDictionary.TryGetValue(package, out var provided) && provided.Version != package.Version)
                .Select(package =>
                    package.PackageReferenceName.IsNullOrEmpty()
                        ? $"A package version was specified for the step '{package.ActionName}', but the package has a version set on the step"
                        : $"A package version was specified for '{package.ActionName}:{package.PackageReferenceName}', but the package has a version set on the step")
                .ToList();
        }
        
        /// <summary>
        /// The reference is paired with a version, but equality ignores the version, so lookups
        /// match on action and package reference alone.
        /// </summary>
        private class ActionPackageReferenceWithVersion : ActionPackageReference, IEquatable<ActionPackageReferenceWithVersion>
        {
            public ActionPackageReferenceWithVersion(string actionName, string packageReferenceName,
                string version) : base(actionName, packageReferenceName)
            {
                Version = version;
            }

            public string Version { get; }

            /// <summary>
            /// Only Equals is overridden here; GetHashCode comes from the base type, which keeps
            /// hashing consistent with this version-blind equality.
            /// </summary>
            public bool Equals(ActionPackageReferenceWithVersion other)
            {
                return base.Equals(other);
            }
        }
    }
}
