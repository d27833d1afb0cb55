/*
 * Caps CacheKey columns: KeyId at 50 characters, matching CacheKeyId's check, and Value at 32.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Infrastructure.Caching;

public class CacheKeyEntityTypeConfiguration : IEntityTypeConfiguration<CacheKey>
{
    public void Configure(EntityTypeBuilder<CacheKey> builder)
    {
        builder.Property(x => x.KeyId).HasMaxLength(50);
        builder.Property(x => x.Value).HasMaxLength(32);
    }
}
