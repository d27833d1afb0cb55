/*
 * Restores a CommandContext by deserialising the DTO's JSON string with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client.EventDriven;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCommandContextDtoToCommandContext
{
    public static CommandContext Map(CommandContextDto commandContext)
    {
        // A JSON literal null deserialises to null and is turned into an ArgumentException here.
        // Malformed JSON fails inside JsonConvert before this check.
        return JsonConvert.DeserializeObject<CommandContext>(commandContext.SerializedCommandContext) ?? throw new ArgumentException("Serialized comment context is not valid");
    }
}
