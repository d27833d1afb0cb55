/*
 * Single lookup from an account id string to its AccountType.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Validation
{
    public interface IAccountTypeRetriever
    {
        AccountType GetAccountType(string accountId);
    }
}
