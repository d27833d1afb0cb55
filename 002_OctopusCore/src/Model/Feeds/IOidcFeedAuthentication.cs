namespace Octopus.Core.Model.Feeds;

public interface IOidcFeedAuthentication
{
    IOidcFeedAuthenticationDetails? OidcDetails { get; }

    /// <summary>
    /// OIDC counts as in use exactly when details are present.
    /// </summary>
    public bool IsUsingOidcAuthentication => OidcDetails != null;
}
