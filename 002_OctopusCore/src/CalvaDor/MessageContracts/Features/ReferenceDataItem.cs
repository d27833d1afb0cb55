namespace CalvaDor.MessageContracts.Features;

/// <summary>
/// The id and display name of something a resource refers to, for the portal to show and pick
/// from without loading the whole document.
/// </summary>
public class ReferenceDataItem
{
    public ReferenceDataItem(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; set; }

    public string Name { get; set; }
}
