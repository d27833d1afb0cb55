/*
 * Builds the push route for the built-in feed through the base class's NugetRoute instead of
 * Route.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class BuiltInFeedRoutes : SpaceScopedRoutes
    {
        public BuiltInFeedRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Push => NugetRoute("nuget/packages");
    }
}
