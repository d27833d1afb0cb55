namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A variable's value and whether it is sensitive.
/// </summary>
public record PropertyValueDto(string Value, bool IsSensitive);
