namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that may act either inside one space or on the whole server.
/// </summary>
public interface IMixedScoped
{
}
