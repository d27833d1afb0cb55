/*
 * Rebuilds ActionContainerDetails from its DTO: null in gives null out, otherwise the image and
 * mapped feed go to the constructor.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromActionContainerDetailsDtoToActionContainerDetails
{
    [return: NotNullIfNotNull(nameof(dto))]
    public static ActionContainerDetails? Map(ActionContainerDetailsDto? dto)
    {
        if (dto == null)
            return null;

        var containerFeed = MapFromExecutionsFeedDtoToExecutionsFeed.Map(dto.Feed);

        // Options are not a constructor parameter, so they are assigned through the object
        // initializer after construction.
        return new ActionContainerDetails(dto.Image, containerFeed)
        {
            Options = dto.Options
        };
    }
}
