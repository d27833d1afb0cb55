/*
 * Before a feed resource is mapped, sets a bad-request veto when the resource's FeedType differs
 * from the stored model's FeedType. This stops an existing feed being switched to another type,
 * and the base BeforeMap still runs first.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class FeedTypeCannotBeChangedRule : PersistenceRule<Feed, FeedResource>
    {
        public override string Description => "The built-in feed cannot be modified or deleted.";

        protected override void BeforeMap(Feed model, FeedResource resource, ISpecialRuleContext context)
        {
            base.BeforeMap(model, resource, context);

            if (model.FeedType != resource.FeedType)
            {
                context.VetoResponse =
                    ErrorResponse.BadRequest("Feed types cannot be changed. Please delete and recreate as the newly requested type.");
            }
        }
    }
}
