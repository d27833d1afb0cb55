namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// An OpenID Connect identity to give a service account: its name, the issuer and subject that
/// tokens must carry, and the audience, if any.
/// </summary>
public class OidcIdentityDescriptor
{
    public OidcIdentityDescriptor(string name, Uri issuer, string subject, string? audience)
    {
        Name = name;
        Issuer = issuer;
        Subject = subject;
        Audience = audience;
    }

    public string Name { get; }

    public Uri Issuer { get; }

    public string Subject { get; }

    public string? Audience { get; }
}
