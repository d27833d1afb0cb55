/*
 * Copies extracted package metadata onto a new IndexedPackage created for the given space and
 * package database id. The copy is property by property, so a property added to IndexedPackageData
 * is not carried over unless it is also assigned here.
 */
using Octopus.Core.Model.NuGet;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Packages.Extraction
{
    public static class IndexedPackageDataExtensionMethods
    {
        public static IndexedPackage MapToNewIndexedPackage(this IndexedPackageData packageData, SpaceId spaceId, string packageDbid)
        {
            return new IndexedPackage(spaceId, packageDbid)
            {
                PackageId = packageData.PackageId,
                Version = packageData.Version,
                Description = packageData.Description,
                ReleaseNotes = packageData.ReleaseNotes,
                Published = packageData.Published,
                Hash = packageData.Hash,
                Title = packageData.Title,
                Summary = packageData.Summary,
                Size = packageData.Size,
                FileExtension = packageData.FileExtension
            };
        }
    }
}
