/*
 * Extension methods that decide whether a package reference matches an id or name, another
 * reference or a package parameter, and that copy a reference. An empty Name marks the primary
 * package, so the name checks treat it apart from named references. Both public
 * IsPackageParameterFor overloads take a name and package id from their argument and pass them to
 * one private helper, and AreEqual builds on NameMatches for its name check.
 */
using System;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public static class PackageReferenceExtensionMethods
    {
        /// <summary>
        /// A null idOrName matches only the primary package (empty Name); otherwise the value is
        /// compared with Equals against the Id first, then the Name, and either match is enough.
        /// </summary>
        public static bool IsMatch(this PackageReference packageReference, PackageReferenceIdOrName idOrName)
        {
            if (idOrName is null)
                return packageReference.Name.Equals(string.Empty);
            if (idOrName.Value.Equals(packageReference.Id))
                return true;
            if (idOrName.Value.Equals(packageReference.Name))
                return true;
            return false;
        }

        /// <summary>
        /// The primary package (empty Name) matches only a null or empty name; named references
        /// match ignoring case.
        /// </summary>
        public static bool NameMatches(this PackageReference packageReference, string? name)
        {
            return packageReference.Name == ""
                ? string.IsNullOrEmpty(name)
                : packageReference.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A copy with the same id, name, package, feed and version and its own properties.
        /// </summary>
        public static PackageReference DeepClone(this PackageReference packageReference)
        {
            var clone = new PackageReference(packageReference.Id, packageReference.Name, packageReference.PackageId, packageReference.FeedIdOrName, packageReference.AcquisitionLocation)
            {
                Version = packageReference.Version,
                StepPackageInputsReferenceId = packageReference.StepPackageInputsReferenceId
            };
            foreach (var property in packageReference.Properties)
                clone.Properties[property.Key] = property.Value;
            return clone;
        }

        /// <summary>
        /// Equality here covers only Id, name and PackageId, so references that differ only in
        /// version, feed or properties count as equal; Id and PackageId ignore case, and the name
        /// uses NameMatches, where an empty left name matches a null or empty right name.
        /// </summary>
        public static bool AreEqual(this PackageReference left, PackageReference right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (!left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase)) return false;
            if (!left.NameMatches(right.Name)) return false;
            if (!left.PackageId.Equals(right.PackageId, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// Only an action built from a community step template takes part: the package's
        /// PackageParameterName property names an action property, and that property's Value must
        /// equal the reference package's Name, e.g. PackageParameterName "Pkg" with action property
        /// "Pkg" = "web" matches a reference named "web".
        /// </summary>
        public static bool IsPackageParameterOfCommunityStepTemplateFor(this PackageReference package, DeploymentAction action, PackageReference referenceActionPackage)
        {
            if (action.CommunityActionTemplateSnapshot == null)
                return false;

            return package.Properties != null &&
                package.Properties.TryGetValue("PackageParameterName", out var propertyName) &&
                action.Properties.TryGetValue(propertyName, out var value) &&
                referenceActionPackage.Name == value.Value;
        }

        public static bool IsPackageParameterFor(this PackageReference package, PackageReference referenceActionPackage)
        {
            return package.IsPackageParameterFor(referenceActionPackage.Name, referenceActionPackage.PackageId);
        }

        public static bool IsPackageParameterFor(this PackageReference package, PackageParameterValue packageParameterValue)
        {
            return package.IsPackageParameterFor(packageParameterValue.Name, packageParameterValue.PackageId);
        }

        /// <summary>
        /// True when the PackageParameterName property equals valueName, or when PackageId equals
        /// valuePackageId on its own, whether or not that property exists.
        /// </summary>
        private static bool IsPackageParameterFor(this PackageReference package, string valueName, string valuePackageId)
        {
            return package.Properties != null &&
                   package.Properties.TryGetValue("PackageParameterName", out var propertyValue) &&
                   propertyValue == valueName ||
                   package.PackageId == valuePackageId;
        }
    }
}
