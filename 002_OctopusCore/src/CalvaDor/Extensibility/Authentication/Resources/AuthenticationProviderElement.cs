namespace CalvaDor.Extensibility.Authentication.Resources;

/// <summary>
/// What the sign-in page shows for one provider: its name and identity kind, whether it signs in
/// through the page's form, and the scripts and style sheets it adds to the page.
/// </summary>
public class AuthenticationProviderElement
{
    public string Name { get; set; } = default!;

    public IdentityType IdentityType { get; set; }

    public bool FormsLoginEnabled { get; set; }

    public string[] JavascriptLinks { get; set; } = [];

    public string[] CSSLinks { get; set; } = [];
}
