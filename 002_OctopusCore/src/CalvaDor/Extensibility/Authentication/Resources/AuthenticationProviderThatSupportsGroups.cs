namespace CalvaDor.Extensibility.Authentication.Resources;

/// <summary>
/// A provider whose external security groups can be looked up, as the team screens list it.
/// </summary>
public class AuthenticationProviderThatSupportsGroups
{
    public string Name { get; set; } = default!;
}
