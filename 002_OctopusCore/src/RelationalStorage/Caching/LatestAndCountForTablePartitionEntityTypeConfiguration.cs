/*
 * Registers the aggregate row type as keyless, so Entity Framework Core can materialize it from
 * raw SQL that has no primary key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class LatestAndCountForTablePartitionEntityTypeConfiguration : IEntityTypeConfiguration<LatestAndCountForTablePartition>
    {
        public void Configure(EntityTypeBuilder<LatestAndCountForTablePartition> builder)
        {
            builder.HasNoKey();
        }
    }
}
