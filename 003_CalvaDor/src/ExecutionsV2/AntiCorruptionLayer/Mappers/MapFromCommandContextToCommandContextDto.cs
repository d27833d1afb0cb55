/*
 * Serialises the whole CommandContext to a JSON string with Newtonsoft.Json's default settings,
 * which the reverse mapper reads back.
 */
using Newtonsoft.Json;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client.EventDriven;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCommandContextToCommandContextDto
{
    public static CommandContextDto Map(CommandContext commandContext)
    {
        return new CommandContextDto(JsonConvert.SerializeObject(commandContext));
    }
}
