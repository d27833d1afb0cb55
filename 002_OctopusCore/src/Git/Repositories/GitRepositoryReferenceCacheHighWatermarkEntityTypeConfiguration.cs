/*
 * Sizes both columns as fixed-length base64 text. A 20-byte SHA-1 ID encodes to 28 characters, and
 * the 256-bit reference hash gives (32+2)/3*4 = 44 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Git.Repositories;

public class GitRepositoryReferenceCacheHighWatermarkEntityTypeConfiguration : IEntityTypeConfiguration<GitRepositoryReferenceCacheHighWatermark>
{
    public void Configure(EntityTypeBuilder<GitRepositoryReferenceCacheHighWatermark> builder)
    {
        builder.Property(w => w.Id).HasMaxLength(20 + 4 + 4).IsFixedLength();
        builder.Property(w => w.ReferenceHash).HasMaxLength((256 / 8 + 2) / 3 * 4)
            .IsFixedLength();
    }
}
