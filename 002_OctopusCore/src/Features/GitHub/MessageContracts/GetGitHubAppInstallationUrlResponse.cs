/*
 * Holds the redirect URL returned for a GetGitHubAppInstallationUrlRequest.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppInstallationUrlResponse
{
    /// <summary>
    /// Starts as an empty string, so it is not null when the protected constructor is used.
    /// </summary>
    [Required]
    public string RedirectUrl { get; protected set; } = string.Empty;

    protected GetGitHubAppInstallationUrlResponse()
    {
    }

    public GetGitHubAppInstallationUrlResponse(string redirectUrl)
    {
        RedirectUrl = redirectUrl;
    }
}
