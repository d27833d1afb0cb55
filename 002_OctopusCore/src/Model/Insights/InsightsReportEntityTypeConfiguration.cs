/*
 * Maps InsightsReport for Entity Framework Core. It marks DataVersion as the row version and
 * stores the non-public Json property through the JSON converter and comparer injected at
 * construction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Insights
{
    internal class InsightsReportEntityTypeConfiguration : IEntityTypeConfiguration<InsightsReport>
    {
        readonly JsonValueConverter<InsightsReport.JsonColumn> converter;
        readonly JsonValueComparer<InsightsReport.JsonColumn> jsonValueComparer;

        public InsightsReportEntityTypeConfiguration(JsonValueConverter<InsightsReport.JsonColumn> converter, JsonValueComparer<InsightsReport.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<InsightsReport> builder)
        {
            builder.Property(i => i.DataVersion).IsRowVersion();

            // The property is named by string because Json is protected and a lambda cannot reach
            // it here. The comparer lets change tracking detect edits made inside the JsonColumn
            // object.
            builder.Property("Json")
                .HasConversion(converter, jsonValueComparer);
        }
    }
}
