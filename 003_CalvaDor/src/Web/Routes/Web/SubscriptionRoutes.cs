/*
 * Builds the space-scoped route that shows a single subscription by id, under
 * configuration/subscriptions.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Web
{
    public class SubscriptionRoutes : SpaceScopedRoutes
    {
        public SubscriptionRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Show => Route("configuration/subscriptions/{id}");
    }
}
