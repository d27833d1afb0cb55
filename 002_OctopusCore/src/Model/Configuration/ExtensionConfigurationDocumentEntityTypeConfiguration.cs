using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Configuration
{
    /// <summary>
    /// Extension documents share one table; the Id column is the discriminator, with values taken
    /// from the registered extension document types.
    /// </summary>
    public sealed class ExtensionConfigurationDocumentEntityTypeConfiguration : IEntityTypeConfiguration<ExtensionConfigurationDocument>
    {
        public void Configure(EntityTypeBuilder<ExtensionConfigurationDocument> builder)
        {
            // IsComplete(false) lets the table hold ids with no registered type.
            var discriminatorBuilder = builder.HasDiscriminator(c => c.Id)
                .IsComplete(false);

            // Item1 is the document type and Item3 its fixed id; each pair becomes one
            // discriminator value.
            foreach (var documentType in DocumentTypeExtensionMethods.ExtensionConfigurationDocumentTypes)
            {
                var extensionConfigurationDocumentType = documentType.Item1;
                var id = documentType.Item3;

                discriminatorBuilder.HasValue(extensionConfigurationDocumentType, id);
            }

            // These are nullable during the Octopus migration, which runs *after* EF migrations
            // During backfill we'll continue to allow nulls to migrate data, but imports will enforce required fields
            builder.Property(c => c.Name).IsRequired(false);
            // Kept optional like Name, for the same reason.
            builder.Property(c => c.ExtensionAuthor).IsRequired(false);
        }
    }
}
