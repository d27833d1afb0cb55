/*
 * Maps EventRelatedDocument with Id as key. RelatedDocumentIdPrefix is computed from
 * RelatedDocumentId up to its first hyphen, and both columns are capped at 250 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Events
{
    public class EventRelatedDocumentEntityTypeConfiguration : IEntityTypeConfiguration<EventRelatedDocument>
    {
        public void Configure(EntityTypeBuilder<EventRelatedDocument> builder)
        {
            builder.HasKey(e => e.Id);
            builder.Property(e => e.RelatedDocumentId).HasMaxLength(250);
            builder.Property(e => e.RelatedDocumentIdPrefix).HasMaxLength(250);
        }
    }
}
