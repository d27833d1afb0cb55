/*
 * One space-scoped route, useronboarding, placed after the current space's id and taking no
 * parameters.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class UserOnboardingRoutes : SpaceScopedRoutes
    {
        public UserOnboardingRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template
            => Route("useronboarding");
    }
}
