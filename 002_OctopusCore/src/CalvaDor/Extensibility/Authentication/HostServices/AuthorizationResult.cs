namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// Whether a principal may do something and, when it may not, the text that tells the user why.
/// The text is worked out only when it is read.
/// </summary>
public class AuthorizationResult
{
    readonly Lazy<string>? helpText;

    public AuthorizationResult(bool isAuthorized, Lazy<string>? helpText = null)
    {
        IsAuthorized = isAuthorized;
        this.helpText = helpText;
    }

    public bool IsAuthorized { get; }

    public string? HelpText => helpText?.Value;
}
