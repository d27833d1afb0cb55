namespace CalvaDor.MessageContracts;

/// <summary>
/// A request that may ask for one page of results; a missing value leaves it to the handler's
/// default.
/// </summary>
public interface IOptionalPaginationRequest
{
    int? Skip { get; }
    int? Take { get; }
}
