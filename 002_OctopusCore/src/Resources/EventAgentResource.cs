using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Describes an agent responsible for event entry
/// </summary>
public class EventAgentResource : IResource<string>
{
    /// <summary>
    /// Id and Name use default!, so nothing here ensures they are set.
    /// </summary>
    public string Id { get; set; } = default!;
    public string Name { get; set; } = default!;
    public LinkCollection? Links { get; set; }
}
