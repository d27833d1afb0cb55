namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Authenticates a request by the sign-in cookie the session service issued; one of the request authenticators tried in turn.
    /// </summary>
    public interface IAuthCookieRequestAuthenticator : IOctopusRequestAuthenticator
    {
    }
}
