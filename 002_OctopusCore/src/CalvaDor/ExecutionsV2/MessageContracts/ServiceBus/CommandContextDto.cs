namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The context a machine's script command left for the next command, kept as the JSON text it was
/// serialised to.
/// </summary>
public record CommandContextDto(string SerializedCommandContext);
