/*
 * Converts the ArgumentV2 model into the command-builder Argument type, copying only Name and
 * Value.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using ArgumentV2 = CalvaDor.ExecutionsV2.Model.Duplicated.ArgumentV2;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromArgumentToArgumentV2
{
    public static CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.Argument Map(ArgumentV2 argument)
    {
        return new CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.Argument(argument.Name, argument.Value);
    }
}
