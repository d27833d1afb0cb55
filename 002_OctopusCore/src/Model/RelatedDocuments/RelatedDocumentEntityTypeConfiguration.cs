/*
 * Maps related-document links with a composite key over all four columns. The same pair of
 * documents can be stored only once, while one document can have many links.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.RelatedDocuments
{
    public class RelatedDocumentEntityTypeConfiguration : IEntityTypeConfiguration<RelatedDocument>
    {
        public void Configure(EntityTypeBuilder<RelatedDocument> builder)
        {
            builder.HasKey(x => new { x.Id, x.Table, x.RelatedDocumentId, x.RelatedDocumentTable });

            // Ids may be up to 250 characters and table names up to 40.
            builder.Property(x => x.Id).HasMaxLength(250);
            builder.Property(x => x.Table).HasMaxLength(40);
            builder.Property(x => x.RelatedDocumentId).HasMaxLength(250);
            builder.Property(x => x.RelatedDocumentTable).HasMaxLength(40);
        }
    }
}
