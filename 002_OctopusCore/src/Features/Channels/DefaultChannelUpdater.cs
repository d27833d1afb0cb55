using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Channels
{
    /// <summary>
    /// Keeps at most one default channel per project by demoting the current default when another
    /// channel becomes default.
    /// </summary>
    internal class DefaultChannelUpdater
    {
        readonly IDocumentStore<Channel, string> channelDocumentStore;

        public DefaultChannelUpdater(IDocumentStore<Channel, string> channelDocumentStore)
        {
            this.channelDocumentStore = channelDocumentStore;
        }

        /// <summary>
        /// When saving a channel as the default, find the existing default channel and update that one so
        /// only one channel is ever claims to be the default channel.
        /// </summary>
        public async Task Update(Channel channel, CancellationToken cancellationToken)
        {
            if (channel.IsDefault)
            {
                // Reads the stored IsDefault JSON field and takes the first match, so the rule
                // depends on at most one stored channel being default.
                var existing = await channelDocumentStore.Query().Where(c => c.ProjectId == channel.ProjectId).WhereJsonFieldEquals("$.IsDefault", "true").FirstOrDefaultAsync(cancellationToken);

                // Skips this channel's own stored copy so saving an existing default does not
                // demote itself.
                if (existing != null && existing.Id != channel.Id)
                {
                    existing.ChangeIsDefault(false);
                    await channelDocumentStore.Update(existing, cancellationToken);
                }
            }
        }
    }
}
