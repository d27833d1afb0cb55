/*
 * Registers AuthenticationConfiguration with relational storage by giving the shared configuration
 * base a JSON converter and comparer typed to its nested JsonData, the object that backs every
 * NotMapped setting.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Authentication
{
    internal class AuthenticationConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<AuthenticationConfiguration, AuthenticationConfiguration.JsonData>
    {
        public AuthenticationConfigurationEntityTypeConfiguration(JsonValueConverter<AuthenticationConfiguration.JsonData> converter, JsonValueComparer<AuthenticationConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
