namespace CalvaDor.MessageContracts.Features;

/// <summary>
/// One tag of a tag set: its name and canonical name (tag set and tag), colour, description and place in the set.
/// </summary>
public class TagResource
{
    public string Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string CanonicalTagName { get; set; } = default!;

    public string? Color { get; set; }

    public string? Description { get; set; }

    public int SortOrder { get; set; }
}
