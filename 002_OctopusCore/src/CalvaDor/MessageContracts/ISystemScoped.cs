namespace CalvaDor.MessageContracts;

/// <summary>
/// A message that acts on the whole server rather than inside one space.
/// </summary>
public interface ISystemScoped
{
}
