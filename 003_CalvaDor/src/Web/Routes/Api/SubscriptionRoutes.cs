/*
 * Subscription routes inside the current space. Template is the Index query list plus an optional
 * {/id} segment, and Get takes the id as a required path segment.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class SubscriptionRoutes : SpaceScopedRoutes
    {
        public SubscriptionRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        public string Template
            => Route("subscriptions{/id}{?skip,take,ids,partialName,spaces}");

        public string Index
            => Route("subscriptions{?skip,take,ids,partialName,spaces}");

        public string Get => Route("subscriptions/{id}");
    }
}
