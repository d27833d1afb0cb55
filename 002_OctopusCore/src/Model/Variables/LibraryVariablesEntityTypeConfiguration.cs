/*
 * Configures how EF Core maps LibraryVariables as a subtype of VariableSet, sending its "Json"
 * property to the Json column through the injected converter and comparer. The converter turns the
 * JsonColumn value into its stored form and back, while the comparer lets change tracking decide
 * whether that value has changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.Variables
{
    // This class describes both the schema for the database AND the object model
    internal class LibraryVariablesEntityTypeConfiguration : IEntityTypeConfiguration<LibraryVariables>
    {
        private readonly VariableSetJsonValueConverter<VariableSet.JsonColumn> converter;
        private readonly JsonValueComparer<VariableSet.JsonColumn> comparer;

        public LibraryVariablesEntityTypeConfiguration(
            VariableSetJsonValueConverter<VariableSet.JsonColumn> converter, 
            JsonValueComparer<VariableSet.JsonColumn> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<LibraryVariables> builder)
        {
            builder.HasBaseType<VariableSet>();
            // The property is named by string rather than by lambda, so this name must match the
            // model member or the mapping breaks at model build time.
            builder
                .Property("Json")
                .HasColumnName("Json")
                .HasConversion(converter, comparer);
        }
    }
}
