using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// A custom field as the API returns it: its name, type, scopes, description, place in the order
/// and values.
/// </summary>
public class CustomFieldResource
{
    protected CustomFieldResource()
    {
    }

    public CustomFieldResource(CustomFieldId id, string name, SpaceId spaceId)
    {
        Id = id;
        Name = name;
        SpaceId = spaceId;
    }

    public CustomFieldId Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public SpaceId SpaceId { get; set; } = default!;

    public string Description { get; set; } = string.Empty;

    public CustomFieldType Type { get; set; } = CustomFieldTypes.MultiSelect;

    public CustomFieldScope[]? Scopes { get; set; }

    public int SortOrder { get; set; }

    public CustomFieldValueResource[] Values { get; set; } = [];
}
