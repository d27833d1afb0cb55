/*
 * Configures how Entity Framework Core maps Deployment: it caps DeployedBy at 200 characters,
 * stores the "Json" property through the injected converter and comparer, and makes TaskId
 * optional.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects
{
    class DeploymentEntityTypeConfiguration : IEntityTypeConfiguration<Deployment>
    {
        readonly JsonValueConverter<Deployment.JsonColumn> jsonValueConverter;
        readonly JsonValueComparer<Deployment.JsonColumn> jsonValueComparer;

        public DeploymentEntityTypeConfiguration(JsonValueConverter<Deployment.JsonColumn> jsonValueConverter,
            JsonValueComparer<Deployment.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Deployment> builder)
        {
            builder.Property(e => e.DeployedBy).HasMaxLength(200);

            // The property is named by string rather than by lambda. Change tracking uses the
            // comparer to decide whether the converted JSON object has changed.
            builder.Property("Json").HasConversion(jsonValueConverter, jsonValueComparer);

            builder.Property(e => e.TaskId)
                .IsRequired(false);
        }
    }
}
