using System;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public static class PackageReferenceExtensionMethods
    {
        public static bool IsMatch(this PackageReference packageReference, PackageReferenceIdOrName idOrName)
        {
            // A null id-or-name matches only a reference whose Name is the empty string.
            if (idOrName is null)
                return packageReference.Name.Equals(string.Empty);
            // Either the Id or the Name may match, and the Id is tried first.
            if (idOrName.Value.Equals(packageReference.Id))
                return true;
            if (idOrName.Value.Equals(packageReference.Name))
                return true;
            return false;
        }

        public static bool AreEqual(this PackageReference left, PackageReference right)
        {
            if (ReferenceEquals(left, right)) return true;
            // Id and PackageId are compared ignoring case; the Name check is left to NameMatches.
            if (!left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase)) return false;
            if (!left.NameMatches(right.Name)) return false;
            if (!left.PackageId.Equals(right.PackageId, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        public static bool IsPackageParameterOfCommunityStepTemplateFor(this PackageReference package, DeploymentAction action, PackageReference referenceActionPackage)
        {
            if (action.CommunityActionTemplateSnapshot == null)
                return false;

            // This applies only to community template actions. The package's PackageParameterName
            // property names an action property, and that property's value must equal the
            // reference package's Name.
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

        private static bool IsPackageParameterFor(this PackageReference package, string valueName, string valuePackageId)
        {
            // && binds tighter than ||, so a matching PackageId alone returns true, even when
            // Properties is null.
            return package.Properties != null &&
                   package.Properties.TryGetValue("PackageParameterName", out var propertyValue) &&
                   propertyValue == valueName ||
                   package.PackageId == valuePackageId;
        }
    }
}
