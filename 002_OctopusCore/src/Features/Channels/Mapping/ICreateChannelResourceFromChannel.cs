using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

// Wrapped in a namespace because Channel can sometime resolve to the message contract
// Or it can resolve to 'Channel' from System.Threading.Channels, which is an automatic .netcore dependecy
#nullable enable
namespace Octopus.Core.Features.Channels.Mapping
{
    public interface ICreateChannelResourceFromChannel
    {
        Task<ChannelResource> Create(Channel source, CancellationToken cancellationToken);
        /// <summary>
        /// CreateMany takes the whole set at once so shared lookups can be made once for the batch
        /// rather than once per channel as repeated Create calls would.
        /// </summary>
        Task<IReadOnlyCollection<ChannelResource>> CreateMany(IReadOnlyCollection<Channel> allChannels,
            CancellationToken cancellationToken);
    }
}
