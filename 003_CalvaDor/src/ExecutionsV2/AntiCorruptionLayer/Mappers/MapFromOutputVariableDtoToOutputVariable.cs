/*
 * Converts a child deployment output variable DTO into an output variable.
 */
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOutputVariableDtoToOutputVariable
{
    public static OutputVariable Map(OutputVariableDto outputVariableDto)
    {
        // The DTO's Value wraps both the text and the sensitivity flag, so each is read from it
        // separately.
        return new OutputVariable(outputVariableDto.Name, outputVariableDto.Value.Value, outputVariableDto.Value.IsSensitive);
    }
}
