using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Describes an event category, such as "Deployment Started"
/// </summary>
public class EventCategoryResource : IResource<string>, INamedResource
{
    /// <summary>
    /// The ID of the event category document on the server
    /// </summary>
    public string Id { get; set; } = default!;

    /// <summary>
    /// A nice name for the event category e.g., "Deployment Started"
    /// </summary>
    public string Name { get; set; } = default!;

    /// <summary>
    /// Links is nullable, unlike Id and Name, so callers must check it before use.
    /// </summary>
    public LinkCollection? Links { get; set; }
}
