/*
 * Maps Space for Entity Framework Core: it caps Name and Slug at 50 characters, marks DataVersion
 * as the row version, and stores the protected Json property through an injected converter and
 * comparer.
 */
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Spaces
{
    public class SpaceEntityTypeConfiguration : IEntityTypeConfiguration<Space>
    {
        JsonValueConverter<Space.JsonColumn> jsonValueConverter;
        JsonValueComparer<Space.JsonColumn> jsonValueComparer;

        public SpaceEntityTypeConfiguration(JsonValueConverter<Space.JsonColumn> jsonValueConverter, JsonValueComparer<Space.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<Space> builder)
        {
            // The 50 mirrors Space.NameMaxLength and SlugMaxLength, so these must change together.
            builder.Property(x => x.Name).HasMaxLength(50);
            builder.Property(x => x.Slug).HasMaxLength(50);

            builder.Property(x => x.DataVersion).IsRowVersion();

            // Referenced by name because Json is protected, and the comparer lets change tracking
            // detect edits inside the mutable JsonColumn.
            builder.Property(Space.JsonPropertyName)
                .HasConversion(jsonValueConverter, jsonValueComparer);
        }
    }
}
