using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Searches the documents of one space (projects, environments, tenants, feeds, ...) whose name
/// contains the keyword.
/// </summary>
[MessageContract]
public class SearchSpaceRequest : IRequest<SearchSpaceRequest, SearchSpaceResponse>, ISystemScoped
{
    protected SearchSpaceRequest()
    {
    }

    public SearchSpaceRequest(SpaceId id, string keyword)
    {
        Id = id;
        Keyword = keyword;
    }

    [Required]
    public SpaceId Id { get; set; } = default!;

    [Required]
    public string Keyword { get; set; } = default!;
}

[MessageContract]
public class SearchSpaceResponse
{
    public SearchSpaceResponse(SpaceSearchResult[] results)
    {
        Results = results;
    }

    [Required]
    public SpaceSearchResult[] Results { get; set; }
}

/// <summary>
/// One document found by a space search: its id, its name, and the kind of document it is, as the
/// document type describes itself.
/// </summary>
public class SpaceSearchResult
{
    public SpaceSearchResult(string id, string name, string type)
    {
        Id = id;
        Name = name;
        Type = type;
    }

    public string Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }

    /// <summary>The document this result belongs to (for example its project), when known.</summary>
    public SpaceSearchResultOwner? Owner { get; set; }

    public void AssignOwner(SpaceSearchResultOwner owner)
    {
        Owner = owner;
    }
}

/// <summary>The kind and name of the document that owns a search result.</summary>
public class SpaceSearchResultOwner
{
    public SpaceSearchResultOwner(string type, string name)
    {
        Type = type;
        Name = name;
    }

    public string Type { get; set; }
    public string Name { get; set; }
}
