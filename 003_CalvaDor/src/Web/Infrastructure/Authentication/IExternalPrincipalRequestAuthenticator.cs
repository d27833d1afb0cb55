namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Authenticates a request by a principal an external sign-in already established on the request; one of the request authenticators tried in turn.
    /// </summary>
    public interface IExternalPrincipalRequestAuthenticator : IOctopusRequestAuthenticator
    {
    }
}
