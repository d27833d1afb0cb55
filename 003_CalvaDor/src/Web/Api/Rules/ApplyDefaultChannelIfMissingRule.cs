/*
 * Fills in a missing channel on a release before mapping by choosing from the project's channels,
 * and vetoes the request when no channel can be picked.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class ApplyDefaultChannelIfMissingRule : PersistenceRule<Release, ReleaseResource>
    {
        public IRelationalTransaction Transaction { get; set; }

        public override string Description => "If missing, sets the ChannelId for a release to the available project channel if only one is available.";

        protected override void BeforeMap(Release model, ReleaseResource resource, ISpecialRuleContext context)
        {
            if (string.IsNullOrEmpty(resource.ChannelId))
            {
                // Channels are filtered by the resource's ProjectId in the query,
                // Channel.FindAGoodDefault chooses from that list, and a null result means none
                // was chosen.
                var channel = Channel.FindAGoodDefault(Transaction.Query<Channel>().Where("[ProjectId] = @projectId").Parameter("projectId", resource.ProjectId).ToList());
                if (channel != null)
                {
                    // The id is written to the resource rather than the model, so the normal
                    // mapping carries it onto the release.
                    resource.ChannelId = channel.Id;
                    return;
                }
                context.VetoResponse = ErrorResponse.BadRequest("A channelId must be provided for a release when more than one exists for that project and no default channel has been specified.");
            }
        }
    }
}
