/*
 * Before a feed resource is mapped onto its model, clears ApiVersion on a Docker feed resource
 * whose FeedUri differs from the stored feed's FeedUri. The mapping step then carries the cleared
 * value onto the model.
 */
using System;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class DockerFeedClearsApiVersionOnUriChangeRule : PersistenceRule<Feed, FeedResource>
    {
        public override string Description { get; } =
            "Docker feeds have their ApiVersion property cleared when the Uri is modified to ensure that the right version is tested before next use.";

        protected override void BeforeMap(Feed model, FeedResource resource, ISpecialRuleContext context)
        {
            var dockerFeedResource = resource as DockerFeedResource;
            var feedWithUri = model as IFeedWithUri;
            
            // Nothing changes when the model has no FeedUri, the resource is not a Docker feed,
            // the resource has no FeedUri, or both Uris are equal.
            if (feedWithUri != null && dockerFeedResource?.FeedUri != null && !dockerFeedResource.FeedUri.Equals(feedWithUri.FeedUri))
            {
                dockerFeedResource.ApiVersion = null;
            }

            base.BeforeMap(model, resource, context);
        }
    }
}
