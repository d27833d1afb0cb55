/*
 * Returns the authorize URI for an AuthorizeGitHubAppRequest. Outside the type hierarchy, the
 * public constructor is the only way to set it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class AuthorizeGitHubAppResponse
{
    protected AuthorizeGitHubAppResponse()
    {
    }

    public AuthorizeGitHubAppResponse(string authorizeUri)
    {
        AuthorizeUri = authorizeUri;
    }

    [Required]
    public string AuthorizeUri { get; protected set; }
}
