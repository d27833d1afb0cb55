/*
 * Builds API route templates for feeds and their packages. These cover feed listing, package
 * notes, version search, package search, and version lookup by id. Several share the
 * feeds/{id}/packages prefix and differ only in suffix or query variables.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct FeedRoutes
    {
        readonly RouteBuilder routeBuilder;

        public FeedRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("feeds{/id}{?skip,take,ids,partialName,feedType,name}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("feeds{?skip,take,ids,partialName,feedType,name}");

        /// <summary>
        /// Unlike Template, {id} here is required, so expanding without an id leaves the segment
        /// empty.
        /// </summary>
        public string Get => routeBuilder.RouteForApi("feeds/{id}");

        public string Notes => routeBuilder.RouteForApi("feeds/{id}/packages/notes{?packageId,version}");

        public string SearchPackageVersions => routeBuilder.RouteForApi("feeds/{id}/packages/versions{?packageId,take,skip,includePreRelease,versionRange,preReleaseTag,filter,includeReleaseNotes}");
        /// <summary>
        /// packageId sits as a fixed query pair, and {&amp;...} continues the query with "&amp;".
        /// For example, packageId=A and take=5 give "?packageId=A&amp;take=5".
        /// </summary>
        public string SearchPackageVersionsWithPackageId => routeBuilder.RouteForApi("feeds/{id}/packages/versions?packageId={packageId}{&take,skip,includePreRelease,versionRange,preReleaseTag,filter,includeReleaseNotes}");

        public string BuiltInStatus => routeBuilder.RouteForApi("feeds/stats");

        public string SearchPackages => routeBuilder.RouteForApi("feeds/{id}/packages/search{?term,take,skip}");

        /// <summary>
        /// Search and Versions expand to the same feeds/{id}/packages path. Which one applies
        /// depends only on the query variables supplied.
        /// </summary>
        public string Search => routeBuilder.RouteForApi("feeds/{id}/packages{?packageId,partialMatch,includeMultipleVersions,includeNotes,includePreRelease,versionRange,preReleaseTag,take,descriptionsOptional}");

        public string Versions => routeBuilder.RouteForApi("feeds/{id}/packages{?packageIds}");
    }
}
