/*
 * Sets up the Entity Framework Core mapping for node status. The node id column length reuses the
 * node configuration's IdColumnLength, and the protected Json property, named by string, is stored
 * through the injected JSON converter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Clustering
{
    public class CalvaDorNodeStatusEntityTypeConfiguration : IEntityTypeConfiguration<CalvaDorNodeStatus>
    {
        private JsonValueConverter<CalvaDorNodeStatus.JsonColumn> jsonConverter;

        public CalvaDorNodeStatusEntityTypeConfiguration(JsonValueConverter<CalvaDorNodeStatus.JsonColumn> converter) =>
            jsonConverter = converter;

        public void Configure(EntityTypeBuilder<CalvaDorNodeStatus> builder)
        {
            builder.Property(s => s.CalvaDorNodeId).HasMaxLength(CalvaDorNodeEntityTypeConfiguration.IdColumnLength);
            builder.Property("Json").HasConversion(jsonConverter);
        }
    }
}
