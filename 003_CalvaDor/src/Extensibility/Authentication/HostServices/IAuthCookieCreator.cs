using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// Issues the sign-in cookies for an authenticated user, opening a user session for them.
/// </summary>
public interface IAuthCookieCreator
{
    /// <summary>
    /// A new session is opened unless userSessionId names an existing one; forceSecureCookie, when
    /// set, overrides the HTTPS check.
    /// </summary>
    Task<OctoCookie[]> CreateAuthCookiesAndUserSession(Guid token,
        TimeSpan sessionDuration,
        bool requestAppearsToBeHttps,
        bool? forceSecureCookie = null,
        string? userSessionId = null,
        CancellationToken cancellationToken = default);
}
