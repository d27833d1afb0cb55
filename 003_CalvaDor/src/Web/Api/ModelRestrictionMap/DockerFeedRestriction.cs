/*
 * Requires FeedView in the first slot and PackageFeedEdit in the other three for Docker feeds,
 * with no scope properties; the built-in feed uses FeedEdit instead.
 */
using Octopus.Core.Model.Docker;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DockerFeedRestriction : DocumentRestrictions<DockerFeed>
    {
        public DockerFeedRestriction()
        {
            AddScopedRestriction(Permission.FeedView,
                Permission.PackageFeedEdit,
                Permission.PackageFeedEdit,
                Permission.PackageFeedEdit);
        }
    }
}
