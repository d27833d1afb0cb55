/*
 * Copies a variable's value and its `IsSensitive` flag into a `PropertyValueDto`, so the flag
 * travels unchanged with the value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPropertyValueToPropertyValueDto
{
    public static PropertyValueDto Map(PropertyValue propertyValue)
    {
        return new PropertyValueDto(propertyValue.Value, propertyValue.IsSensitive);
    }
}
