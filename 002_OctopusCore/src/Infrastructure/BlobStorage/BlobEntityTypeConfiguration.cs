/*
 * Maps blob documents for Entity Framework Core, capping both parts of the key at 260 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Infrastructure.BlobStorage
{
    public class BlobEntityTypeConfiguration : IEntityTypeConfiguration<BlobDocument>
    {
        public void Configure(EntityTypeBuilder<BlobDocument> builder)
        {
            builder.Property(b => b.ExtensionId).HasMaxLength(260);
            builder.Property(b => b.BlobId).HasMaxLength(260);
            // DataVersion is still generated by the store on each write, but updates are not
            // checked against it for conflicts.
            builder.Property(b => b.DataVersion).IsRowVersion().IsConcurrencyToken(false);
        }
    }
}
