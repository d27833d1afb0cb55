/*
 * Converts an offline drop destination into its message DTO.
 */
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromOfflineDropDestinationToOfflineDropDestinationDto
{
    public static OfflineDropDestinationDto Map(OfflineDropDestination destination)
    {
        // An unsupported destination type makes the enum mapper throw. The drop folder path is
        // copied unchanged, null included.
        return new OfflineDropDestinationDto(MapFromOfflineDropDestinationTypeToExecutionsOfflineDropDestinationType.Map(destination.DestinationType), destination.DropFolderPath);
    }
}
