/*
 * Configures the EF Core mapping for DatabaseMaintenance. Created is required, and DataVersion is
 * a row version for optimistic concurrency. The protected Json property is stored through the
 * injected JSON converter and comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.MaintenanceOperations
{
    public class DatabaseMaintenanceEntityTypeConfiguration : IEntityTypeConfiguration<DatabaseMaintenance>
    {
        public void Configure(EntityTypeBuilder<DatabaseMaintenance> builder)
        {
            builder.Property(dm => dm.Created).IsRequired();
            builder.Property(dm => dm.DataVersion).IsRowVersion();
            // Json is named by string because it is protected and cannot be reached by a lambda
            // here. The comparer lets EF Core detect changes inside the JSON object.
            builder.Property("Json").HasConversion(converter, jsonValueComparer);
        }

        /// <summary>
        /// Both fields are set by the constructor before Configure can run.
        /// </summary>
        private JsonValueConverter<DatabaseMaintenance.JsonColumn> converter;
        private JsonValueComparer<DatabaseMaintenance.JsonColumn> jsonValueComparer;

        public DatabaseMaintenanceEntityTypeConfiguration(JsonValueConverter<DatabaseMaintenance.JsonColumn> converter,
            JsonValueComparer<DatabaseMaintenance.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }
    }
}
