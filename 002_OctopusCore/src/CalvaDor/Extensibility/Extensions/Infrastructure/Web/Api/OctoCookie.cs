namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

/// <summary>
/// A cookie to set on the response; the web host turns it into its own cookie options.
/// </summary>
public class OctoCookie
{
    public OctoCookie(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }

    public string Value { get; }

    public string? Domain { get; set; }

    /// <summary>
    /// The whole site unless set, as the web host's cookies default to.
    /// </summary>
    public string? Path { get; set; } = "/";

    public DateTimeOffset? Expires { get; set; }

    public TimeSpan? MaxAge { get; set; }

    public bool HttpOnly { get; set; }

    public bool Secure { get; set; }

    public SameSiteMode SameSite { get; set; }
}

/// <summary>
/// The cookie's SameSite attribute.
/// </summary>
public enum SameSiteMode
{
    Unspecified,
    None,
    Lax,
    Strict
}
