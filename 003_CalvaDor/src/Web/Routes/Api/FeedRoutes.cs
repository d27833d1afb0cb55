/*
 * Builds space-scoped feed and package search templates, but decides how each template is rooted
 * from the injected SpacePartitionsDefinition.
 */
using System;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class FeedRoutes : SpaceScopedRoutes
    {
        /// <summary>
        /// Read on every Route call, so the choice is made each time a property is read rather than
        /// once at construction.
        /// </summary>
        private readonly SpacePartitionsDefinition spacePartitionsDefinition;

        public FeedRoutes(Lazy<ISpecificSpacePartition> spacePartition, SpacePartitionsDefinition spacePartitionsDefinition) : base(spacePartition)
        {
            this.spacePartitionsDefinition = spacePartitionsDefinition;
        }

        public string Template => Route("feeds{/id}{?skip,take,ids,partialName,feedType}");
        public string Index => Route("feeds{?skip,take,ids,partialName,feedType}");

        public string Get => Route("feeds/{id}");
        public string Notes => Route("feeds/{id}/packages/notes{?packageId,version}");
        public string SearchPackageVersions => Route("feeds/{id}/packages/versions{?packageId,take,skip,includePreRelease,versionRange,preReleaseTag,filter,includeReleaseNotes}");
        public string BuiltInStatus => Route("feeds/stats");
        public string SearchPackages => Route("feeds/{id}/packages/search{?term,take,skip}");
        public string Search => Route("feeds/{id}/packages{?packageId,partialMatch,includeMultipleVersions,includeNotes,includePreRelease,versionRange,preReleaseTag,take,descriptionsOptional}");
        public string Versions => Route("feeds/{id}/packages{?packageIds}");

        /// <summary>
        /// Overrides the base builder for every template in this class. When SpaceSelection is
        /// OnlyEnabled, the template goes to SpaceScopedRouteBuilder with the "~/api" root, the
        /// same way MixedScopeRoutes builds its routes; any other selection falls back to the base
        /// space-scoped builder.
        /// </summary>
        protected override string Route(string template)
        {
            if (spacePartitionsDefinition.SpaceSelection != SpaceSelection.OnlyEnabled)
            {
                return base.Route(template);
            }
            return CalvaDor.Web.Infrastructure.Spaces.SpaceScopedRouteBuilder.Route("~/api", template);
        }
    }
}
