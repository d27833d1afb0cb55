using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Describes a group of related event categories
/// </summary>
public class EventGroupResource : IResource<string>
{
    /// <summary>
    /// The ID of the event group document on the server
    /// </summary>
    public string Id { get; set; } = default!;

    /// <summary>
    /// A nice name for the event group e.g., "Deployments"
    /// </summary>
    public string Name { get; set; } = default!;

    /// <summary>
    /// The ids of the event categories that belong to the group
    /// </summary>
    public List<string> EventCategories { get; set; } = default!;

    /// <summary>
    /// Links is nullable, and EventCategories uses default!, so a deserialized group is not
    /// guaranteed to have the list.
    /// </summary>
    public LinkCollection? Links { get; set; }
}
