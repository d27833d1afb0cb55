using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A page of resources as the API returns it, with its links (the page's own and those of the
/// pages beside it), the page size and the number of resources in all pages.
/// </summary>
public class ResourceCollection<TResource> : IResponse
{
    public ResourceCollection(IEnumerable<TResource> items, LinkCollection links)
    {
        Items = items.ToList();
        Links = links;
    }

    public IReadOnlyList<TResource> Items { get; set; }

    public LinkCollection Links { get; set; }

    public int ItemsPerPage { get; set; }

    public int TotalResults { get; set; }
}
