/*
 * Tests a space account's credentials. Handle loads the account and its space, and gets a verifier
 * from the factory. For OpenID Connect accounts it first generates a token and places it on the
 * details. It then calls Verify. Any failure, whether in token generation or in verification,
 * surfaces as an AccountTestException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts;

public class TestAccountBffCommandHandler : IHandleCommand<TestAccountBffCommand, TestAccountBffResponse>
{
    readonly IReadOnlyDocumentStore<SpaceAccount, string> accountStore;
    readonly IReadOnlyDocumentStore<Space, string> spaceStore;
    readonly IAccountVerificationFactory factory;
    readonly IOidcTokenGenerator oidcTokenGenerator;

    public TestAccountBffCommandHandler(IReadOnlyDocumentStore<SpaceAccount, string> accountStore,
        IReadOnlyDocumentStore<Space, string> spaceStore,
        IAccountVerificationFactory factory,
        IOidcTokenGenerator oidcTokenGenerator)
    {
        this.accountStore = accountStore;
        this.spaceStore = spaceStore;
        this.factory = factory;
        this.oidcTokenGenerator = oidcTokenGenerator;
    }

    public async Task<TestAccountBffResponse> Handle(TestAccountBffCommand bffCommand, CancellationToken cancellationToken)
    {
        var account = await accountStore.GetAsync(bffCommand.AccountId.Value, cancellationToken);
        var space = await spaceStore.GetAsync(account.SpaceId.Value, cancellationToken);
        var verifyAccount = factory.Create(account);

        // The JWT is written onto the details of the loaded account before Verify is called. Both
        // stores here are read-only and this handler makes no write call.
        if (account.Details is IOpenIdConnectAccountDetails oidcDetails)
        {
            var tokenContext = new AccountTestOpenIdConnectContext(space, account);
            var tokenResult = oidcTokenGenerator.GenerateOidcToken(tokenContext);
            if (!tokenResult.IsSuccess)
            {
                throw new AccountTestException(tokenResult.ErrorString);
            }

            oidcDetails.Jwt = tokenResult.Value.Token;
        }

        // Every exception thrown by Verify is wrapped in an AccountTestException, so callers only
        // need to catch that one type.
        try
        {
            await verifyAccount.Verify(account.Details, cancellationToken);
        }
        catch (Exception ex)
        {
            throw new AccountTestException(ex);
        }

        return new TestAccountBffResponse();
    }
}
