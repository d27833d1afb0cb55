using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Model.Accounts;

namespace Octopus.Core.Features.Accounts
{
    public static class AccountQueryExtensionMethods
    {
        /// <summary>
        /// Keeps the accounts of any of the given types. With no types given (the requests' default
        /// is an empty list) no filter applies, like the partial name filter beside it.
        /// </summary>
        public static IQueryable<T> SearchByAccountTypes<T>(this IQueryable<T> query, AccountType[]? accountTypes) where T : Account
        {
            return accountTypes == null || accountTypes.Length == 0
                ? query
                : query.Where(a => accountTypes.Contains(a.AccountType));
        }
    }
}
