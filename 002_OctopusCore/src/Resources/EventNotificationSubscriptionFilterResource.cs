using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// Which events a subscription hears about, by the ids and names they relate to. An empty list
/// leaves that dimension unfiltered.
/// </summary>
public class EventNotificationSubscriptionFilterResource
{
    public ReferenceCollection Users { get; set; } = new();
    public ReferenceCollection Projects { get; set; } = new();
    public ReferenceCollection ProjectGroups { get; set; } = new();
    public ReferenceCollection Environments { get; set; } = new();
    public ReferenceCollection EventGroups { get; set; } = new();
    public ReferenceCollection EventCategories { get; set; } = new();
    public ReferenceCollection EventAgents { get; set; } = new();
    public ReferenceCollection Tenants { get; set; } = new();
    public ReferenceCollection Tags { get; set; } = new();
    public ReferenceCollection DocumentTypes { get; set; } = new();
}
