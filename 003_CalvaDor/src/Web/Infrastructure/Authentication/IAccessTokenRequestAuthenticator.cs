namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Authenticates a request by an access token sent with the request; one of the request authenticators tried in turn.
    /// </summary>
    public interface IAccessTokenRequestAuthenticator : IOctopusRequestAuthenticator
    {
    }
}
