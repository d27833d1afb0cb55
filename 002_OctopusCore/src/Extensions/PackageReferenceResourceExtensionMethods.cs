/*
 * Converts package references between PackageReference and PackageReferenceResource, either one
 * item at a time or as whole collections. In each direction the id, name, package id, feed and
 * acquisition location go to the constructor, the step-package inputs reference and version are
 * set afterwards, and then the source's properties are added. The collection converters send each
 * element through the matching single-item method.
 */
using Octopus.Core.Model.Variables;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Extensions
{
    public static class PackageReferenceResourceExtensionMethods
    {
        public static PackageReference ToPackageReference(this PackageReferenceResource package)
        {
            // A null package throws as soon as its first member is read here.
            var ret = new PackageReference(
                package.Id,
                package.Name,
                package.PackageId,
                package.FeedIdOrName,
                package.AcquisitionLocation
            )
            {
                StepPackageInputsReferenceId = package.StepPackageInputsReferenceId,
                Version = package.Version
            };
            // Properties are added to the new object's own collection with AddRange rather than
            // being assigned, so this step runs after construction.
            ret.Properties.AddRange(package.Properties);

            return ret;
        }

        public static PackageReferenceResource ToPackageReferenceResource(this PackageReference package)
        {
            // Mirrors ToPackageReference field for field, so a reference can be converted to a
            // resource and back with the same values.
            var ret = new PackageReferenceResource(
                package.Id,
                package.Name,
                package.PackageId,
                package.FeedIdOrName,
                package.AcquisitionLocation
            )
            {
                StepPackageInputsReferenceId = package.StepPackageInputsReferenceId,
                Version = package.Version
            };
            ret.Properties.AddRange(package.Properties);
            return ret;
        }
    }

    public static class PackageReferenceCollectionResourceExtensionMethods
    {
        public static PackageReferenceCollection ToPackageReferenceCollection(this PackageReferenceCollectionResource packages)
        {
            // Each element is converted with ToPackageReference, so its rules, including the throw
            // on a null item, hold for every entry.
            return new PackageReferenceCollection(packages.Select(p => p.ToPackageReference()));
        }
        
        public static PackageReferenceCollectionResource ToPackageReferenceCollectionResource(this PackageReferenceCollection packages)
        {
            // The reverse mapping converts each element with ToPackageReferenceResource.
            return new PackageReferenceCollectionResource(packages.Select(p => p.ToPackageReferenceResource()));
        }
    }
}
