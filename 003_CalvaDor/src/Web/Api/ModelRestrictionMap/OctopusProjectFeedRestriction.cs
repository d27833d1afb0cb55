/*
 * Gives OctopusProjectFeed documents the same permissions as the NuGet feed map: FeedView first
 * and FeedEdit in the other three slots, with no scope property.
 */
using Octopus.Core.Model.Feed;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class OctopusProjectFeedRestriction : DocumentRestrictions<OctopusProjectFeed>
    {
        public OctopusProjectFeedRestriction()
        {
            AddScopedRestriction(Permission.FeedView, Permission.FeedEdit, Permission.FeedEdit, Permission.FeedEdit);
        }
    }
}
