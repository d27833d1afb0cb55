/*
 * Looks up an account's type by loading the stored account in a read-committed transaction,
 * returning AccountType.None when no account exists for the id.
 */
using Octopus.Core.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Validation;

class AccountTypeRetriever : IAccountTypeRetriever
{
    readonly IRawRelationalStore store;

    public AccountTypeRetriever(IRawRelationalStore store)
    {
        this.store = store;
    }

    public AccountType GetAccountType(string accountId)
    {
        using (var session = store.BeginTransaction(nameof(AccountTypeRetriever) + "." + nameof(GetAccountType), System.Data.IsolationLevel.ReadCommitted))
        {
            var account = session.Load<SpaceAccount>(accountId);
            // A missing account yields None rather than an error, which callers treat as nothing
            // to check.
            if (account == null)
            {
                return AccountType.None;
            }

            return account.Details.AccountType;
        }
    }
}
