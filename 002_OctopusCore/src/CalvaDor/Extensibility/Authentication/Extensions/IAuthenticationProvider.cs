using CalvaDor.Extensibility.Authentication.Resources;

namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A way of signing in to the server (built-in accounts, a directory, an OpenID Connect issuer...):
/// its name, whether it is turned on, whether it lets users manage passwords, and the element the
/// sign-in page shows for it.
/// </summary>
public interface IAuthenticationProvider
{
    string IdentityProviderName { get; }

    bool IsEnabled { get; }

    bool SupportsPasswordManagement { get; }

    AuthenticationProviderElement GetAuthenticationProviderElement();

    /// <summary>
    /// The URLs (which may start with "~") its sign-in flow posts to; maintenance mode leaves them open.
    /// </summary>
    IEnumerable<string> GetAuthenticationUrls();
}
