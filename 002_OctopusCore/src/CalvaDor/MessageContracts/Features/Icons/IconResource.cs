namespace CalvaDor.MessageContracts.Features.Icons;

/// <summary>
/// A built-in icon as the API carries it: the icon's id and its colour.
/// </summary>
public class IconResource
{
    public IconResource(string id, string color)
    {
        Id = id;
        Color = color;
    }

    public string Id { get; set; }

    public string Color { get; set; }
}
