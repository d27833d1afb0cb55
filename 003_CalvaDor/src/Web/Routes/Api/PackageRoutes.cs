/*
 * Builds space-scoped package templates: listing, notes, raw upload and download, delta signatures
 * and deltas, and bulk lookups.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class PackageRoutes : SpaceScopedRoutes
    {
        public PackageRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string NotesList => Route("packages/notes{?packageIds}");
        public string Template => Route("packages{/id}{?nuGetPackageId,filter,latest,skip,take,includeNotes}");
        public string Get => Route("packages/{id}{?includeNotes}");
        public string Raw => Route("packages/{id}/raw");
        public string Upload => Route("packages/raw{?replace}");
        public string DeltaSignature => Route("packages/{packageId}/{version}/delta-signature");
        /// <summary>
        /// Delta is keyed by {baseVersion} while DeltaSignature is keyed by {version}; both take
        /// the package id as a path segment, and replace is the same optional flag Upload takes.
        /// </summary>
        public string Delta => Route("packages/{packageId}/{baseVersion}/delta{?replace}");
        public string Bulk => Route("packages/bulk{?ids}");
    }
}
