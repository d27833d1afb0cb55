/*
 * Vetoes storing any feed whose type is BuiltIn or OctopusProject, using the rule's Description
 * text as the bad-request message.
 */
using System.Linq;
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class BuiltInFeedsCannotBeDeletedRule : PersistenceRule<Feed, FeedResource>
    {
        public override string Description => "The built-in feeds cannot be deleted.";

        protected override void AfterMapBeforeStore(Feed model, FeedResource resource, ISpecialRuleContext context)
        {
            // The model's FeedType is checked after mapping, so every save of such a feed through
            // this rule is refused.
            if (new[] { Core.Packages.FeedType.BuiltIn, Core.Packages.FeedType.OctopusProject }.Contains(model.FeedType))
                context.VetoResponse = ErrorResponse.BadRequest(Description);
        }
    }
}
