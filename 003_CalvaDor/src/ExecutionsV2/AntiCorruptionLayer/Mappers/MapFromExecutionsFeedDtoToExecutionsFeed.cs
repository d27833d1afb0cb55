/*
 * Turns a feed DTO into an ExecutionsFeed. A Docker feed DTO becomes an ExecutionsDockerFeed,
 * which keeps its registry path and feed URI; any other DTO becomes a base feed.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Feeds;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Feeds;
using CalvaDor.MessageContracts.Features.Feeds;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsFeedDtoToExecutionsFeed
    {
        /// <summary>
        /// Null input returns null, and the attribute tells nullable analysis that non-null input
        /// gives non-null output.
        /// </summary>
        [return: NotNullIfNotNull(nameof(dto))]
        public static ExecutionsFeed? Map(ExecutionsFeedDto? dto)
        {
            if (dto is null)
                return null;
            
            // This check must run before the base case, because any DTO that falls through loses
            // its Docker-only fields.
            var dockerDto = dto as ExecutionsDockerFeedDto;
            if (dockerDto is not null)
            {
                return new ExecutionsDockerFeed(
                    dockerDto.Id.ToFeedId(),
                    dockerDto.Name,
                    dockerDto.Username,
                    dockerDto.Password,
                    dockerDto.FeedUriForAcquisition,
                    dockerDto.RegistryPath,
                    dockerDto.FeedUri);
            }
            
            // The string id is turned into a feed id through ToFeedId, as in the Docker branch.
            return new ExecutionsFeed(
                dto.Id.ToFeedId(),
                dto.Name,
                dto.Username,
                dto.Password,
                dto.FeedUriForAcquisition);
        }
    }
}
