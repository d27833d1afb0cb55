/*
 * Builds an ActionContainerDetailsDto from domain container details. Null input returns null, and
 * the feed goes through the feed mapper.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromActionContainerDetailsToActionContainerDetailsDto 
{
    [return: NotNullIfNotNull(nameof(details))]
    public static ActionContainerDetailsDto? Map(ActionContainerDetails? details)
    {
        if (details == null)
            return null;

        var executionContainerFeedDto = MapFromExecutionsFeedToExecutionsFeedDto.Map(details.Feed);

        // Image, mapped feed and Options are passed positionally. The reverse mapper sets Options
        // through an initializer instead.
        return new ActionContainerDetailsDto(
            details.Image,
            executionContainerFeedDto, 
            details.Options);
    }
}
