/*
 * Extension helpers for channels. FindAGoodDefault returns the only channel when exactly one
 * exists, and otherwise the single channel marked IsDefault. It throws when the list is empty or
 * when zero or several channels are marked default. For example, with three channels and none
 * marked default it throws with an empty ChannelIds entry in the exception data.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Model.Projects
{
    public static class ChannelExtensionMethods
    {
        public static Channel FindAGoodDefault(this IReadOnlyList<Channel> channels)
        {
            if (!channels.Any())
                throw new DomainException("A default channel was requested but no channels exist.");

            if (channels.Count == 1)
                return channels[0];

            var defaultChannels = channels.Where(c => c.IsDefault).ToList();
            if (defaultChannels.Count == 1)
                return defaultChannels[0];

            throw new DomainException("A default channel was requested but multiple 'default' channels exist")
                .WithData("ChannelIds", defaultChannels.Select(c => c.Id).ToArray());
        }

        public static bool IsEphemeralEnvironmentChannel(this Channel channel) => channel.Type == ChannelType.EphemeralEnvironment;
    }
}
