/*
 * Guards NuGetFeed documents with FeedView in the first permission slot and FeedEdit in the three
 * slots that other maps use for edit, create and delete.
 */
using Octopus.Core.Model.NuGet;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class NuGetFeedRestriction : DocumentRestrictions<NuGetFeed>
    {
        public NuGetFeedRestriction()
        {
            AddScopedRestriction(Permission.FeedView, Permission.FeedEdit, Permission.FeedEdit, Permission.FeedEdit);
        }
    }
}
