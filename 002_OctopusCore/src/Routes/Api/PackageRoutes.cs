/*
 * Provides package API templates built through the stored RouteBuilder. They cover listing, notes,
 * single and bulk lookup, raw download and upload, and delta transfer.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct PackageRoutes
    {
        readonly RouteBuilder routeBuilder;
        public PackageRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string NotesList => routeBuilder.RouteForApi("packages/notes{?packageIds}");
        public string Template => routeBuilder.RouteForApi("packages{/id}{?nuGetPackageId,filter,latest,skip,take,includeNotes}");
        public string Get => routeBuilder.RouteForApi("packages/{id}{?includeNotes}");
        public string Raw => routeBuilder.RouteForApi("packages/{id}/raw");
        public string Upload => routeBuilder.RouteForApi("packages/raw{?replace,overwriteMode}");
        /// <summary>
        /// DeltaSignature and Delta both key on packageId plus a version. Delta names its version
        /// baseVersion and accepts the same replace and overwriteMode query options as Upload.
        /// </summary>
        public string DeltaSignature => routeBuilder.RouteForApi("packages/{packageId}/{version}/delta-signature");
        public string Delta => routeBuilder.RouteForApi("packages/{packageId}/{baseVersion}/delta{?replace,overwriteMode}");
        public string Bulk => routeBuilder.RouteForApi("packages/bulk{?ids}");
    }
}
