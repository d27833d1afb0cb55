/*
 * Entity Framework mapping for RunbookProcess: Id is the primary key and goes through
 * RunbookProcessIdentifierValueConverter, and a Json property is stored through the injected JSON
 * converter and comparer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Projects
{
    internal class RunbookProcessEntityTypeConfiguration : IEntityTypeConfiguration<RunbookProcess>
    {
        private readonly JsonValueConverter<RunbookProcess.JsonColumn> jsonValueConverter;
        private readonly JsonValueComparer<RunbookProcess.JsonColumn> jsonValueComparer;

        public RunbookProcessEntityTypeConfiguration(JsonValueConverter<RunbookProcess.JsonColumn> jsonValueConverter, JsonValueComparer<RunbookProcess.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<RunbookProcess> builder)
        {
            builder.HasKey(x => x.Id);
            // That converter writes only RunbookProcessDatabaseId values and throws
            // InvalidOperationException for a Git id on save. Reads always produce a
            // RunbookProcessDatabaseId.
            builder.Property(x => x.Id).HasMaxLength(150).HasConversion<RunbookProcessIdentifierValueConverter>();
            // Json is named by string rather than by lambda. Passing the comparer lets change
            // tracking compare JsonColumn values.
            builder.Property("Json").HasConversion(jsonValueConverter, jsonValueComparer);
        }
    }
}
