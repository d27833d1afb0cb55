using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub;

/// <summary>
/// Checks that the redirect address belongs to this server, then exchanges the code and hands
/// the address back to the caller.
/// </summary>
public class ExchangeGitHubAppCodeCommandHandler : IHandleCommand<ExchangeGitHubAppCodeCommand, ExchangeGitHubAppCodeResponse>
{
    readonly IServerUrlConfiguration serverUrlConfiguration;
    readonly IExchangeAccessCodeForTokenService exchangeAccessCodeForTokenService;

    public ExchangeGitHubAppCodeCommandHandler(IServerUrlConfiguration serverUrlConfiguration, IExchangeAccessCodeForTokenService exchangeAccessCodeForTokenService)
    {
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.exchangeAccessCodeForTokenService = exchangeAccessCodeForTokenService;
    }

    public async Task<ExchangeGitHubAppCodeResponse> Handle(ExchangeGitHubAppCodeCommand command, CancellationToken cancellationToken)
    {
        var redirectUriString = command.RedirectUri;

        if (!Uri.TryCreate(redirectUriString, UriKind.Absolute, out var redirectUri))
        {
            throw new DomainException($"Redirect URI '{redirectUriString}' is not a valid URI");
        }

        var serverBaseUrl = serverUrlConfiguration.BaseUrl;
        // Any two localhost addresses are accepted regardless of port or path, which lets local
        // runs pass where IsBaseOf would fail.
        var bothAreLocalhost = serverBaseUrl.Host.ToLower() == "localhost" && redirectUri.Host.ToLower() == "localhost";
        if (!serverBaseUrl.IsBaseOf(redirectUri) && !bothAreLocalhost)
        {
            throw new DomainException($"Redirect URI '{command.RedirectUri}' does not match the URL for this Octopus instance ('{serverBaseUrl}')");
        }

        // The exchange runs only after the redirect check, so no token is stored when the
        // redirect is rejected.
        await exchangeAccessCodeForTokenService.ExchangeCode(command.Code, cancellationToken);
        
        return new ExchangeGitHubAppCodeResponse(command.RedirectUri);
    }
}
