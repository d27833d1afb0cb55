/*
 * Rebuilds an ArgumentV2 from a CalamariArgumentV2Dto's Name and Value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using ArgumentV2 = CalvaDor.ExecutionsV2.Model.Duplicated.ArgumentV2;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromCalamariArgumentV2DtoToArgumentV2
{
    public static ArgumentV2 Map(CalamariArgumentV2Dto dto)
    {
        return new ArgumentV2(dto.Name, dto.Value);
    }
}
