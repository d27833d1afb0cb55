/*
 * Maps TaskLogAggregationMigrationState for EF Core by binding its "Json" property to a column of
 * the same name through the injected converter for that type's JsonData record.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.DataMigrations;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DataMigrations;

public class TaskLogAggregationMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<TaskLogAggregationMigrationState>
{
    readonly JsonValueConverter<TaskLogAggregationMigrationState.JsonData> jsonValueConverter;

    public TaskLogAggregationMigrationStateEntityTypeConfiguration(JsonValueConverter<TaskLogAggregationMigrationState.JsonData> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<TaskLogAggregationMigrationState> builder)
    {
        // The property and column names are written as literals; they equal the JsonColumnName
        // value used by the other state configurations.
        builder.Property("Json").HasColumnName("Json").HasConversion(jsonValueConverter);
    }
}
