/*
 * Builds app links that carry a space id only when exactly one specific-space partition exists,
 * and otherwise leaves the space out. The check reruns on every Route call.
 */
using System;
using System.Linq;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Spaces;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Routes.Web
{
    public abstract class MixedScopedRoutes
    {
        readonly IAllSpacePartitions spacePartitions;

        protected MixedScopedRoutes(IAllSpacePartitions spacePartitions)
        {
            this.spacePartitions = spacePartitions;
        }

        protected string Route(string template)
        {
            string GetSingleSpaceId()
            {
                // Visit maps each partition to what its first callback receives, or to null
                // through the second, and NotNull drops the nulls.
                var spaces = spacePartitions.All()
                                            .Select(p => p.Visit(sp => sp, _ => null))
                                            .NotNull()
                                            .ToArray();

                // With exactly one partition left, the link carries its space id; with none or
                // several, this returns null and the link has no space.
                return spaces.Count() == 1 ? spaces.Single().Space.Id : null;
            }

            var singleSpace = GetSingleSpaceId();
            return singleSpace != null
                ? SpaceScopedRouteBuilder.Route("~/app#", singleSpace, template)
                : SpaceScopedRouteBuilder.Route("~/app#", template);
        }
    }
}
