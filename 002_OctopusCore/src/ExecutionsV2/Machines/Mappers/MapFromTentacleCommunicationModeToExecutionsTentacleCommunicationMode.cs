/*
 * Translates a tentacle communication mode into the matching executions enum.
 */
using System;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromTentacleCommunicationModeToExecutionsTentacleCommunicationMode
{
    public static ExecutionsTentacleCommunicationMode Map(TentacleCommunicationMode mode)
    {
        // Only Polling and Listening are mapped, and any other value throws
        // InvalidOperationException naming the mode.
        return mode switch
        {
            TentacleCommunicationMode.Polling => ExecutionsTentacleCommunicationMode.Polling,
            TentacleCommunicationMode.Listening => ExecutionsTentacleCommunicationMode.Listening,
            _ => throw new InvalidOperationException($"Unable to map {mode} to ExecutionsTentacleCommunicationMode")
        };
    }
}
