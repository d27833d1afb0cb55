/*
 * Rebuilds CalamariExecutionParameters from its DTO. Arguments are mapped one by one in order,
 * container details go through their null-tolerant mapper, and the extra-variable array is wrapped
 * in a new VariableCollection.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using ArgumentV2 = CalvaDor.ExecutionsV2.Model.Duplicated.ArgumentV2;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCalamariExecutionParametersDtoToCalamariExecutionParameters
{
    public static CalamariExecutionParameters Map(CalamariExecutionParametersDto dto)
    {
        var executionsArguments = dto.CalamariArguments.Select(MapFromCalamariArgumentV2DtoToArgumentV2.Map).ToList();
        var executionActionContainerDetails = MapFromActionContainerDetailsDtoToActionContainerDetails.Map(dto.ActionContainerDetails);
        // The eleven arguments are positional. Swapping two of the same type, such as the string
        // fields, would still compile but would put the wrong value in each field.
        return new CalamariExecutionParameters(
            dto.CalamariFlavour,
            dto.CalamariCommand,
            dto.DeploymentToolIds,
            dto.CalamariPlatformConstraint,
            executionsArguments,
            dto.Files,
            new Octopus.Variables.VariableCollection(dto.ExtraVariables),
            dto.IsolationMutexName,
            executionActionContainerDetails,
            dto.ScriptIsolationLevel,
            dto.IsolationMutexTimeout);
    }
}
