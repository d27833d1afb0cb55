namespace CalvaDor.MessageContracts.Features.CustomFields;

/// <summary>
/// One value of a custom field: its name, canonical name (field and value), colour, description
/// and place in the list. A value sent without an id is a new one.
/// </summary>
public class CustomFieldValueResource
{
    protected CustomFieldValueResource()
    {
    }

    public CustomFieldValueResource(string name, string? color)
    {
        Name = name;
        Color = color;
    }

    public CustomFieldValueId? Id { get; set; }

    public string Name { get; set; } = default!;

    public string CanonicalCustomFieldValueName { get; set; } = string.Empty;

    public string? Color { get; set; }

    public string? Description { get; set; }

    public int SortOrder { get; set; }
}
