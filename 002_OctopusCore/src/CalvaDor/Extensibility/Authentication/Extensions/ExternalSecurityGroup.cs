namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A security group in a provider's directory: its id, the name to show, and whether the id is
/// shown beside the name.
/// </summary>
public class ExternalSecurityGroup
{
    public ExternalSecurityGroup(string id, string displayName, bool displayIdAndName)
    {
        Id = id;
        DisplayName = displayName;
        DisplayIdAndName = displayIdAndName;
    }

    public string Id { get; }

    public string DisplayName { get; }

    public bool DisplayIdAndName { get; }
}
