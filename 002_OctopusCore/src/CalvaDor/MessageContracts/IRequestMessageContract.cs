namespace CalvaDor.MessageContracts;

/// <summary>
/// Marks a request message contract, one that only reads.
/// </summary>
public interface IRequestMessageContract
{
}
