/*
 * Copies an ArgumentV2's Name and Value into a CalamariArgumentV2Dto.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using ArgumentV2 = CalvaDor.ExecutionsV2.Model.Duplicated.ArgumentV2;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromArgumentV2ToCalamariArgumentV2Dto
{
    public static CalamariArgumentV2Dto Map(ArgumentV2 argument)
    {
        return new CalamariArgumentV2Dto(argument.Name, argument.Value);
    }
}
