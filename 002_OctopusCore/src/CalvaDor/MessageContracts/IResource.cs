namespace CalvaDor.MessageContracts;

/// <summary>
/// A document as the API shows it: its id and its links.
/// </summary>
public interface IResource
{
    string Id { get; }
    LinkCollection Links { get; }
}

/// <summary>
/// A document as the API shows it, with an id of its own type.
/// </summary>
public interface IResource<out TId>
{
    TId Id { get; }
    LinkCollection Links { get; }
}
