/*
 * EF Core mapping for TemplatedProjectValues: a string key, a row-version column, required project
 * and space ids, and one JSON column that holds all the parameter value lists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects
{
    public class TemplatedProjectValuesEntityTypeConfiguration : IEntityTypeConfiguration<TemplatedProjectValues>
    {
        readonly JsonValueConverter<TemplatedProjectValues.JsonColumn> jsonConverter;
        readonly JsonValueComparer<TemplatedProjectValues.JsonColumn> jsonComparer;

        public TemplatedProjectValuesEntityTypeConfiguration(JsonValueConverter<TemplatedProjectValues.JsonColumn> jsonConverter, JsonValueComparer<TemplatedProjectValues.JsonColumn> jsonComparer)
        {
            this.jsonConverter = jsonConverter;
            this.jsonComparer = jsonComparer;
        }

        public void Configure(EntityTypeBuilder<TemplatedProjectValues> builder)
        {
            builder.HasKey(p => p.Id);
            // The identifier converter accepts only database ids, so an entity whose Id is a git
            // id throws when it is written.
            builder.Property(p => p.Id)
                   .HasMaxLength(50)
                   .HasConversion<TemplatedProjectValuesIdentifierValueConverter>();
            
            // As a row version, DataVersion acts as a concurrency token, so a save against a stale
            // version fails.
            builder.Property(p => p.DataVersion).IsRowVersion();
            builder.Property(p => p.ProjectId).IsRequired().HasMaxLength(50);
            builder.Property(p => p.SpaceId).IsRequired().HasMaxLength(50);
            // Mapped by name because the Json property is internal. The comparer lets EF notice
            // changes made inside the lists, not just when a new object is assigned.
            builder.Property("Json").HasConversion(jsonConverter, jsonComparer).HasColumnName("JSON");
        }
    }
}
