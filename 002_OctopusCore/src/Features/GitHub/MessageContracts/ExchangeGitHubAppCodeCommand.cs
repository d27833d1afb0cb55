/*
 * A command that pairs a code with a redirect URI. It is answered by
 * ExchangeGitHubAppCodeResponse, which returns a redirect URI of its own.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class ExchangeGitHubAppCodeCommand : ICommand<ExchangeGitHubAppCodeCommand, ExchangeGitHubAppCodeResponse>, ISystemScoped
{
    protected ExchangeGitHubAppCodeCommand()
    {
    }

    /// <summary>
    /// The parameter order is code, then redirectUri. Both are strings, so the compiler would not
    /// catch swapped arguments.
    /// </summary>
    public ExchangeGitHubAppCodeCommand(string code, string redirectUri)
    {
        Code = code;
        RedirectUri = redirectUri;
    }

    [Required]
    public string Code { get; protected set; }

    [Required]
    public string RedirectUri { get; protected set; }
}
