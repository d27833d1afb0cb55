using System;
using System.Collections.Generic;

namespace CalvaDor.MessageContracts;

/// <summary>
/// The links of an API resource by name ("Self", "Web", ...); names compare without regard to
/// case, and adding a name again replaces its link.
/// </summary>
public class LinkCollection : Dictionary<string, Href>
{
    public LinkCollection() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    /// <summary>
    /// The same links for a resource built on the data library's resource base (its own link types).
    /// </summary>
    public static implicit operator Octopus.Data.Model.LinkCollection(LinkCollection links)
    {
        var converted = new Octopus.Data.Model.LinkCollection();
        foreach (var (name, href) in links)
            converted.Add(name, new Octopus.Data.Model.Href(href));
        return converted;
    }

    /// <summary>
    /// A collection holding only the resource's own link.
    /// </summary>
    public static LinkCollection Self(Href href)
    {
        return new LinkCollection().Add("Self", href);
    }

    /// <summary>
    /// Adds the link and returns this collection, so that links can be chained.
    /// </summary>
    public new LinkCollection Add(string name, Href value)
    {
        this[name] = value;
        return this;
    }

    /// <summary>
    /// Adds the links of a page of items: the current page, the previous and the next one where
    /// they exist, and the last page. <paramref name="linkForPage"/> makes a page's link from its
    /// skip and take.
    /// </summary>
    public LinkCollection Pagination(Func<int, int, Href> linkForPage, int skip, int take, int totalItems)
    {
        Add("Page.Current", linkForPage(skip, take));
        if (take <= 0)
            return this;

        if (skip > 0)
            Add("Page.Previous", linkForPage(Math.Max(0, skip - take), take));
        if ((long)skip + take < totalItems)
            Add("Page.Next", linkForPage(skip + take, take));

        var lastPageSkip = totalItems <= 0 ? 0 : (totalItems - 1) / take * take;
        Add("Page.Last", linkForPage(lastPageSkip, take));
        return this;
    }

    /// <summary>
    /// The links are read before this collection is cleared, so it can be replaced by itself.
    /// </summary>
    public void ReplaceAll(LinkCollection links)
    {
        var newLinks = new List<KeyValuePair<string, Href>>(links);
        Clear();
        foreach (var link in newLinks)
        {
            this[link.Key] = link.Value;
        }
    }
}
