/*
 * Base for EF Core entity configurations of configuration documents. It maps each document's Json
 * property to the JSON column through the JSON value converter and comparer that the subclass
 * supplies.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Data.Model.Configuration;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.RelationalStorage;

public abstract class ConfigurationEntityTypeConfiguration<TDocument, TJson> : IEntityTypeConfiguration<TDocument>
    where TDocument : class, IConfigurationDocument
    where TJson : class
{
    private readonly JsonValueConverter<TJson> converter;
    private readonly JsonValueComparer<TJson> comparer;

    protected ConfigurationEntityTypeConfiguration(JsonValueConverter<TJson> converter, JsonValueComparer<TJson> comparer)
    {
        this.converter = converter;
        this.comparer = comparer;
    }

    public void Configure(EntityTypeBuilder<TDocument> builder)
    {
        // The property is named as a string, not an expression, so the mapping works for any
        // TDocument. The comparer is what change tracking uses to decide whether the converted
        // value has changed.
        builder.Property("Json")
            .HasColumnName("JSON")
            .HasConversion(converter, comparer);
    }
}
