/*
 * Registers SmtpConfiguration with relational storage by giving the shared configuration base the
 * JSON converter and comparer for its nested JsonData.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Smtp
{
    class SmtpConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<SmtpConfiguration, SmtpConfiguration.JsonData>
    {
        public SmtpConfigurationEntityTypeConfiguration(JsonValueConverter<SmtpConfiguration.JsonData> converter, JsonValueComparer<SmtpConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
