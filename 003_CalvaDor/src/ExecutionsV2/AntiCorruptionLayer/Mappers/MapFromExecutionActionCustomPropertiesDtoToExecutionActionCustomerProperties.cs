/*
 * Maps an optional execution custom-properties DTO to the extensibility ActionCustomProperties,
 * returning null for null input.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromExecutionActionCustomPropertiesDtoToExecutionActionCustomerProperties
{
    public static ActionCustomProperties? MapCustomProperties(ExecutionActionCustomPropertiesDto? customProperties)
    {
        if (customProperties == null)
            return null;

        // ArgoCD properties are the only subtype handled. Any other DTO subtype throws
        // ArgumentOutOfRangeException, so a new subtype needs its own arm here.
        return customProperties switch
        {
            ArgoCDActionCustomPropertiesDto argoCDActionCustomProperties => MapFromArgoCDActionCustomPropertiesDtoToArgoCDActionCustomProperties.MapArgoCDActionCustomProperties(argoCDActionCustomProperties),
            _ => throw new ArgumentOutOfRangeException(nameof(customProperties))
        };
    }
}
