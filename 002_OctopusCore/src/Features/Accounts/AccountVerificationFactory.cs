/*
 * Chooses the verifier for an account by looking up the type provider registered for the account's
 * details type; the nullable return type allows a provider with no verifier.
 */
using Octopus.Core.Accounts;
using Octopus.Core.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Features.Accounts
{
    public class AccountVerificationFactory : IAccountVerificationFactory
    {
        readonly AccountTypeRegistry accountTypeRegistry;

        public AccountVerificationFactory(AccountTypeRegistry accountTypeRegistry)
        {
            this.accountTypeRegistry = accountTypeRegistry;
        }

        public IVerifyAccount? Create(IAmAnAccount account)
        {
            return accountTypeRegistry.GetTypeProviderByType(account.Details.AccountType).Verifier;
        }
    }
}
