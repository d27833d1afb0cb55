/*
 * Holds the single redirect URI returned for an ExchangeGitHubAppCodeCommand. The protected
 * constructor leaves it null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class ExchangeGitHubAppCodeResponse
{
    protected ExchangeGitHubAppCodeResponse()
    {
    }

    public ExchangeGitHubAppCodeResponse(string redirectUri)
    {
        RedirectUri = redirectUri;
    }

    [Required]
    public string RedirectUri { get; protected set; }
}
