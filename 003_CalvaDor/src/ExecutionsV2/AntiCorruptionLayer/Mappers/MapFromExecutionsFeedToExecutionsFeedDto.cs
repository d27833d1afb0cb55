/*
 * Converts an ExecutionsFeed into a message DTO. Docker feeds produce ExecutionsDockerFeedDto and
 * every other feed produces ExecutionsBaseFeedDto; in both cases the typed feed id is unwrapped to
 * its raw Value.
 */
using Octopus.Core.ExecutionsV2.Feeds;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;
using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsFeedToExecutionsFeedDto
    {
        /// <summary>
        /// A null feed returns null, matching the nullable contract on the reverse mapper.
        /// </summary>
        [return: NotNullIfNotNull(nameof(feed))]
        public static ExecutionsFeedDto? Map(ExecutionsFeed? feed)
        {
            if (feed is null)
                return null;
            
            // Any feed that is not a Docker feed, including other subclasses, is written as
            // ExecutionsBaseFeedDto and carries only the common fields.
            var dockerFeed = feed as ExecutionsDockerFeed;
            if (dockerFeed is not null)
            {
                return new ExecutionsDockerFeedDto(
                    dockerFeed.Id.Value,
                    dockerFeed.Name,
                    dockerFeed.Username,
                    dockerFeed.Password,
                    dockerFeed.FeedUriForAcquisition,
                    dockerFeed.RegistryPath,
                    dockerFeed.FeedUri);
            }
            
            return new ExecutionsBaseFeedDto(
                feed.Id.Value,
                feed.Name,
                feed.Username,
                feed.Password,
                feed.FeedUriForAcquisition);
        }
    }
}
