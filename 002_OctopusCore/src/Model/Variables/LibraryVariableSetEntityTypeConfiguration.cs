/*
 * Configures how EF Core stores LibraryVariableSet: the JSON-backed column, the row version and
 * the link to project associations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Variables
{
    internal class LibraryVariableSetEntityTypeConfiguration : IEntityTypeConfiguration<LibraryVariableSet>
    {
        private readonly JsonValueConverter<LibraryVariableSet.JsonColumn> converter;
        private readonly JsonValueComparer<LibraryVariableSet.JsonColumn> jsonValueComparer;

        public LibraryVariableSetEntityTypeConfiguration(JsonValueConverter<LibraryVariableSet.JsonColumn> converter, JsonValueComparer<LibraryVariableSet.JsonColumn> jsonValueComparer)
        {
            this.converter = converter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<LibraryVariableSet> builder)
        {
            // Addressed by name because the Json property is private; the comparer lets EF Core
            // detect changes made inside the mutable object.
            builder.Property("Json")
                .HasConversion(converter, jsonValueComparer);
            
            // The database sets the row version, but because it is not a concurrency token,
            // updates are not rejected when it has changed.
            builder.Property(e => e.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);
            
            // Deleting a library variable set removes its ProjectLibraryVariableSet rows in the
            // database.
            builder.HasMany<ProjectLibraryVariableSet>()
                .WithOne()
                .HasForeignKey(plvs => plvs.LibraryVariableSetId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
