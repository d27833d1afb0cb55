namespace CalvaDor.MessageContracts;

public static class PaginationRequestExtensionMethods
{
    /// <summary>
    /// The skip and take of an optional page, each falling back to the default given when the
    /// request leaves it out. With no defaults a missing skip starts at the first item and a
    /// missing take returns every item.
    /// </summary>
    public static (int skip, int take) GetPaginationValues(this IOptionalPaginationRequest request, int defaultSkip = 0, int defaultTake = int.MaxValue)
    {
        return (request.Skip ?? defaultSkip, request.Take ?? defaultTake);
    }

    public static (int skip, int take) GetPaginationValues(this IPaginationRequest request)
    {
        return (request.Skip, request.Take);
    }
}
