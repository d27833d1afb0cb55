/*
 * Translates the offline drop destination type into the matching executions enum, one value at a
 * time.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromOfflineDropDestinationTypeToExecutionsOfflineDropDestinationType
{
    public static ExecutionsOfflineDropDestinationType Map(OfflineDropDestinationType offlineDropDestinationType)
    {
        // Only Artifact and FileSystem are mapped. Any other value, such as an undefined integer
        // cast to the enum, throws InvalidOperationException and names that value.
        return offlineDropDestinationType switch
        {
            OfflineDropDestinationType.Artifact => ExecutionsOfflineDropDestinationType.Artifact,
            OfflineDropDestinationType.FileSystem => ExecutionsOfflineDropDestinationType.FileSystem,
            _ => throw new InvalidOperationException($"Unable to map {offlineDropDestinationType} to ExecutionsOfflineDropDestinationType")
        };
    }
}
