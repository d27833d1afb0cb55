/*
 * Configures the Entity Framework Core mapping for EphemeralDeploymentEnvironment. It places the
 * entity under DeploymentEnvironmentBase and stores its JsonColumn data in a column named Json,
 * using the converter and comparer passed to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Environments
{
    class EphemeralDeploymentEnvironmentEntityTypeConfiguration : IEntityTypeConfiguration<EphemeralDeploymentEnvironment>
    {
        readonly JsonValueConverter<EphemeralDeploymentEnvironment.JsonColumn> converter;
        readonly JsonValueComparer<EphemeralDeploymentEnvironment.JsonColumn> comparer;

        public EphemeralDeploymentEnvironmentEntityTypeConfiguration(
            JsonValueConverter<EphemeralDeploymentEnvironment.JsonColumn> converter,
            JsonValueComparer<EphemeralDeploymentEnvironment.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<EphemeralDeploymentEnvironment> builder)
        {
            builder.HasBaseType<DeploymentEnvironmentBase>();
            // The property is named by string, so it can be a shadow or non-public member. The
            // comparer gives change tracking a value comparison for the JSON object instead of
            // reference equality.
            builder.Property("Json").HasColumnName("Json")
                .HasConversion(converter, comparer);
        }
    }
}
