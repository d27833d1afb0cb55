/*
 * Flattens CalamariExecutionParameters into its DTO. Arguments and container details are mapped by
 * their own mappers, and ExtraVariables becomes an array, which the reverse mapper wraps back into
 * a VariableCollection.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCalamariExecutionParametersToCalamariExecutionParametersDto
{
    public static CalamariExecutionParametersDto Map(CalamariExecutionParameters parameters)
    {
        var calamariArguments = parameters.CalamariArguments.Select(MapFromArgumentV2ToCalamariArgumentV2Dto.Map).ToList();
        var actionContainerDetailsDto = MapFromActionContainerDetailsToActionContainerDetailsDto.Map(parameters.ActionContainerDetails);
        // Argument order must match the DTO constructor. This mapper and its reverse list the
        // fields in the same order.
        return new CalamariExecutionParametersDto(
            parameters.CalamariFlavour,
            parameters.CalamariCommand,
            parameters.DeploymentToolIds,
            parameters.CalamariPlatformConstraint,
            calamariArguments,
            parameters.Files,
            parameters.ExtraVariables.ToArray(),
            parameters.IsolationMutexName,
            actionContainerDetailsDto,
            parameters.ScriptIsolationLevel,
            parameters.IsolationMutexTimeout);
    }
}
