using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Tags were added to or removed from a tenant; the tags are named by their canonical ids.
/// </summary>
[MessageContract]
public class TenantTagsChangedEvent : IEvent
{
    public TenantTagsChangedEvent(SpaceId spaceId, TenantId tenantId, TagCanonicalId[] addedTagIds, TagCanonicalId[] removedTagIds)
    {
        SpaceId = spaceId;
        TenantId = tenantId;
        AddedTagIds = addedTagIds;
        RemovedTagIds = removedTagIds;
    }

    [Required]
    public SpaceId SpaceId { get; }

    [Required]
    public TenantId TenantId { get; }

    [Required]
    public TagCanonicalId[] AddedTagIds { get; }

    [Required]
    public TagCanonicalId[] RemovedTagIds { get; }
}
