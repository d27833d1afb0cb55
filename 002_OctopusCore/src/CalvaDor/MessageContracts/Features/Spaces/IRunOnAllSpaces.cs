namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Marks a message that is handled against every space's partition, whatever space id it carries.
/// </summary>
public interface IRunOnAllSpaces
{
}
