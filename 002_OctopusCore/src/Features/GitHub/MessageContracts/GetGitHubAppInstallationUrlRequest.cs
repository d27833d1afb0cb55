/*
 * Carries the redirect URI for a system-scoped request that returns an installation URL.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppInstallationUrlRequest : IRequest<GetGitHubAppInstallationUrlRequest, GetGitHubAppInstallationUrlResponse>, ISystemScoped
{
    /// <summary>
    /// Defaults to an empty string, so an instance from the protected constructor holds "", which
    /// [Required] still rejects.
    /// </summary>
    [Required]
    public string RedirectUri { get; protected set; } = string.Empty;

    protected GetGitHubAppInstallationUrlRequest()
    {
    }

    public GetGitHubAppInstallationUrlRequest(string redirectUri)
    {
        RedirectUri = redirectUri;
    }
}
