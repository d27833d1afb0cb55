/*
 * Maps CertificateConfiguration by passing the injected JSON converter and comparer for its
 * JsonColumn to the generic ConfigurationEntityTypeConfiguration base, adding no mapping of its
 * own.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration;

public class CertificateConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<CertificateConfiguration, CertificateConfiguration.JsonColumn>
{
    public CertificateConfigurationEntityTypeConfiguration(JsonValueConverter<CertificateConfiguration.JsonColumn> converter, JsonValueComparer<CertificateConfiguration.JsonColumn> comparer)
        : base(converter, comparer)
    {
    }
}
