namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// A custom field that releases in a channel carry: its name and a description of it.
/// </summary>
public class ChannelCustomFieldDefinitionResource
{
    public string FieldName { get; set; } = default!;

    public string? Description { get; set; }
}
