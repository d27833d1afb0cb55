/*
 * Keeps one account-type provider per account-type name and looks providers up by that name,
 * ignoring case. Lookups that fail are rethrown as a general Exception that names the type and
 * wraps the original error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts
{
    public class AccountTypeRegistry
    {
        readonly IReadOnlyDictionary<string, IAccountTypeProvider> providers;

        public AccountTypeRegistry(IEnumerable<IAccountTypeProvider> accountTypeProviders)
        {
            if (accountTypeProviders == null) throw new ArgumentNullException(nameof(accountTypeProviders));
            // Keys compare case-insensitively, so "Token" and "token" would collide: ToDictionary
            // then throws ArgumentException when the registry is built, not when a lookup happens.
            providers = accountTypeProviders.ToDictionary(p => p.AccountType.Value, StringComparer.OrdinalIgnoreCase);
        }

        public IAccountTypeProvider GetTypeProviderByType(AccountType accountType)
        {
            // A null AccountType is rejected here with ArgumentException, before its Value is
            // read.
            if (accountType == null) throw new ArgumentException(nameof(accountType));
            return GetTypeProviderByType(accountType.Value);
        }

        public IEnumerable<IAccountTypeProvider> GetAllTypeProviders()
        {
            return providers.Values;
        }
        
        IAccountTypeProvider GetTypeProviderByType(string type)
        {
            try
            {
                // An unregistered name throws KeyNotFoundException, and a null Value throws
                // ArgumentNullException; the catch below wraps either one.
                return providers[type];
            }
            catch (Exception ex)
            {
                throw new Exception($"Couldn't resolve {nameof(AccountType)}: '{type}'. Please make sure there is an {nameof(IAccountTypeProvider)} for '{type}' and is registered in the container.", ex);
            }
        }
    }
}
