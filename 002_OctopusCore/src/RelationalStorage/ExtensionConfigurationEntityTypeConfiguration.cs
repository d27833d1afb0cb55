/*
 * Configures an Entity Framework Core entity derived from ExtensionConfigurationDocument so its
 * "Json" property maps to a column of the same name. The value is converted through the supplied
 * JsonValueConverter, and the supplied JsonValueComparer is used for change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.RelationalStorage
{
    public sealed class ExtensionConfigurationEntityTypeConfiguration<TDocument, TJson> : IEntityTypeConfiguration<TDocument>
        where TDocument : ExtensionConfigurationDocument
        where TJson : class
    {
        readonly JsonValueConverter<TJson> converter;
        readonly JsonValueComparer<TJson> comparer;

        public ExtensionConfigurationEntityTypeConfiguration(JsonValueConverter<TJson> converter, JsonValueComparer<TJson> comparer)
        {
            this.converter = converter;
            this.comparer = comparer;
        }

        public void Configure(EntityTypeBuilder<TDocument> builder)
        {
            // The property is addressed by its string name, so it need not be a public CLR
            // property of TDocument.
            builder.Property("Json").HasColumnName("Json").HasConversion(converter, comparer);
        }
    }
}
