/*
 * Tells Entity Framework Core how to store a dashboard configuration's private Json property: the
 * injected converter turns the nested JsonColumn into a single column value and back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Dashboards
{
    class DashboardConfigurationEntityTypeConfiguration : IEntityTypeConfiguration<DashboardConfiguration>
    {
        JsonValueConverter<DashboardConfiguration.JsonColumn> converter;
        JsonValueComparer<DashboardConfiguration.JsonColumn> jsonValueComparer;

        public DashboardConfigurationEntityTypeConfiguration(JsonValueConverter<DashboardConfiguration.JsonColumn> converter, JsonValueComparer<DashboardConfiguration.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<DashboardConfiguration> builder)
        {
            // The property is named by string because it is private, and the value comparer lets
            // change tracking notice edits made inside the object.
            builder.Property("Json").HasConversion(converter, jsonValueComparer);
        }
    }
}
