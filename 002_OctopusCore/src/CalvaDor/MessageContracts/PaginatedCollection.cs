using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A page of items as the API returns it, without links: the items, the page size and the number
/// of items in all pages.
/// </summary>
public class PaginatedCollection<TItem> : IResponse
{
    public PaginatedCollection(IEnumerable<TItem> items)
    {
        Items = items.ToList();
    }

    public PaginatedCollection(IEnumerable<TItem> items, int totalResults) : this(items)
    {
        TotalResults = totalResults;
    }

    public PaginatedCollection(int totalResults, IEnumerable<TItem> items) : this(items, totalResults)
    {
    }

    public IReadOnlyList<TItem> Items { get; set; }

    public int ItemsPerPage { get; set; }

    public int TotalResults { get; set; }

    /// <summary>
    /// At least one page; a page size of 0 means everything on one page.
    /// </summary>
    public int NumberOfPages => ItemsPerPage == 0 ? 1 : (int)Math.Max(1, Math.Ceiling((double)TotalResults / ItemsPerPage));
}
