namespace CalvaDor.MessageContracts;

/// <summary>
/// The base of a resource the API returns: its id, who changed it last and when, and its links,
/// which start empty.
/// </summary>
public abstract class Resource : IResource
{
    public string Id { get; set; } = default!;

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }

    public LinkCollection Links { get; set; } = new();
}

/// <summary>
/// The base of a resource whose id has a type of its own.
/// </summary>
public abstract class Resource<TId> : IResource<TId>
{
    public TId Id { get; set; } = default!;

    public DateTimeOffset? LastModifiedOn { get; set; }

    public string? LastModifiedBy { get; set; }

    public LinkCollection Links { get; set; } = new();
}
