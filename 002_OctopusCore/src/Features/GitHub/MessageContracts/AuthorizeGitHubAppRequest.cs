/*
 * Carries the redirect URI for a system-scoped request. Its typed response is
 * AuthorizeGitHubAppResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class AuthorizeGitHubAppRequest : IRequest<AuthorizeGitHubAppRequest, AuthorizeGitHubAppResponse>, ISystemScoped
{
    /// <summary>
    /// Leaves RedirectUri null, which the [Required] attribute would reject if the instance is
    /// validated.
    /// </summary>
    protected AuthorizeGitHubAppRequest()
    {
    }

    public AuthorizeGitHubAppRequest(string redirectUri)
    {
        RedirectUri = redirectUri;
    }

    [Required]
    public string RedirectUri { get; protected set; }
}
