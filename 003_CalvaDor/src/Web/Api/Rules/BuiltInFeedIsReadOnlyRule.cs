/*
 * Persistence rule that vetoes every save of the built-in feed with a bad request. The check runs
 * after the resource is mapped onto the model and before it is stored.
 */
using System;
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class BuiltInFeedIsReadOnlyRule : PersistenceRule<Feed, FeedResource>
    {
        public override string Description { get { return "The built-in feed cannot be modified or deleted."; } }

        protected override void AfterMapBeforeStore(Feed model, FeedResource resource, ISpecialRuleContext context)
        {
            // Case is ignored, so an Id differing only in letter case from Feed.BuiltInId is still
            // refused.
            if (Feed.BuiltInId.Equals(model.Id, StringComparison.OrdinalIgnoreCase))
            {
                context.VetoResponse = ErrorResponse.BadRequest(Description);
            }
        }
    }
}
