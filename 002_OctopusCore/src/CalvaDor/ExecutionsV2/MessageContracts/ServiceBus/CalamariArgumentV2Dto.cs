namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// One argument of a Calamari command line, by name and value.
/// </summary>
public record CalamariArgumentV2Dto(string Name, string Value);
