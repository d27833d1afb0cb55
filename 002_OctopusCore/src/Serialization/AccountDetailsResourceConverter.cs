/*
 * Supplies the base converter with a map from each registered account type value to its API type,
 * and names AccountType as the property that holds that value. Dictionary.Add throws if two
 * providers share an account type value.
 */
using Octopus.Core.Accounts;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Serialization
{
    class AccountDetailsResourceConverter : InheritedClassConverter<AccountDetailsResource>
    {
        readonly IDictionary<string, Type> mappings = new Dictionary<string, Type>();

        public AccountDetailsResourceConverter(AccountTypeRegistry accountTypeRegistry)
        {
            foreach (var typeProvider in accountTypeRegistry.GetAllTypeProviders())
                mappings.Add(typeProvider.AccountType.Value, typeProvider.ApiType);
        }

        protected override IDictionary<string, Type> DerivedTypeMappings => mappings;
        protected override string TypeDesignatingPropertyName => "AccountType";
    }
}
