namespace CalvaDor.MessageContracts;

/// <summary>
/// A request for one page of results: the number of items to pass over and the number to return.
/// </summary>
public interface IPaginationRequest
{
    int Skip { get; }
    int Take { get; }
}
