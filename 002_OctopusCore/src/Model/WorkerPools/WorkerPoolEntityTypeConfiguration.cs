/*
 * Configures EF mapping for worker pools: limits the slug length, marks DataVersion as a row
 * version, and stores both pool subtypes in one hierarchy told apart by WorkerPoolType.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Model.WorkerPools
{
    public class WorkerPoolEntityTypeConfiguration : IEntityTypeConfiguration<WorkerPool>
    {
        public void Configure(EntityTypeBuilder<WorkerPool> builder)
        {
            builder.Property(p => p.Slug).HasMaxLength(210);
            // DataVersion is a row version but is explicitly not used as a concurrency token, so
            // updates are not rejected when it differs.
            builder.Property(p => p.DataVersion).IsRowVersion().IsConcurrencyToken(false);
            // Rows with StaticWorkerPool load as StaticWorkerPool and rows with DynamicWorkerPool
            // load as DynamicWorkerPool.
            builder.HasDiscriminator(t => t.WorkerPoolType)
                .HasValue<StaticWorkerPool>(WorkerPoolType.StaticWorkerPool)
                .HasValue<DynamicWorkerPool>(WorkerPoolType.DynamicWorkerPool);
        }
    }
}
