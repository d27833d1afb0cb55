/*
 * Maps GrpcCertificateConfiguration through the shared ConfigurationEntityTypeConfiguration base,
 * handing it the injected JSON converter and comparer for the nested JsonColumn; it adds no
 * mapping of its own.
 */
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Configuration;

public class GrpcCertificateConfigurationEntityTypeConfiguration : ConfigurationEntityTypeConfiguration<GrpcCertificateConfiguration, GrpcCertificateConfiguration.JsonColumn>
{
    public GrpcCertificateConfigurationEntityTypeConfiguration(JsonValueConverter<GrpcCertificateConfiguration.JsonColumn> converter, JsonValueComparer<GrpcCertificateConfiguration.JsonColumn> comparer)
        : base(converter, comparer)
    {
    }
}
