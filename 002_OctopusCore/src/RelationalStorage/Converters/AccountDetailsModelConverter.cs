/*
 * Supplies the inherited-class converter base with a lookup from account type strings to
 * AccountDetails model types, built once from every provider in the account type registry, and
 * names AccountType as the property that picks the subtype.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Accounts;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.RelationalStorage.Converters
{
    class AccountDetailsModelConverter : InheritedClassConverter<AccountDetails>
    {
        readonly IDictionary<string, Type> mappings = new Dictionary<string, Type>();

        public AccountDetailsModelConverter(AccountTypeRegistry accountTypeRegistry)
        {
            foreach (var t in accountTypeRegistry.GetAllTypeProviders())
            {
                // Dictionary.Add throws if two providers report the same account type value, so
                // construction fails on duplicates.
                mappings.Add(t.AccountType.Value, t.ModelType);
            }
        }

        protected override IDictionary<string, Type> DerivedTypeMappings => mappings;
        protected override string TypeDesignatingPropertyName => "AccountType";
    }
}
