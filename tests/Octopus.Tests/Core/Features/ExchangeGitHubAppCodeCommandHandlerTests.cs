/*
 * Checks that the GitHub app code handler rejects, with a DomainException, a redirect URL whose
 * host differs from the configured server base URL.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Tests.Core.Features;

public class ExchangeGitHubAppCodeCommandHandlerTests
{
    [Fact]
    public async Task A_redirect_to_another_host_is_refused_before_the_code_is_exchanged()
    {
        var serverUrl = Substitute.For<IServerUrlConfiguration>();
        serverUrl.BaseUrl.Returns(new Uri("https://octopus.example.com/"));
        var exchange = Substitute.For<IExchangeAccessCodeForTokenService>();
        var handler = new ExchangeGitHubAppCodeCommandHandler(serverUrl, exchange);

        await Assert.ThrowsAsync<DomainException>(() => handler.Handle(new ExchangeGitHubAppCodeCommand("code", "https://other.example.com/app"), CancellationToken.None));

        // The exchange service must never be called, so the host check has to happen before any
        // code exchange.
        await exchange.DidNotReceiveWithAnyArgs().ExchangeCode(default!, default);
    }
}
