/*
 * Caps the column lengths of the step package table for Entity Framework.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Infrastructure.StepPackages
{
    public class StepPackageDocumentEntityTypeConfiguration : IEntityTypeConfiguration<StepPackageDocument>
    {
        public void Configure(EntityTypeBuilder<StepPackageDocument> builder)
        {
            // 449 fits 224 characters of StepId, one dot and 224 of Version.
            builder.Property(x => x.Id).HasMaxLength(StepPackageDocumentId.MaxLength);
            builder.Property(x => x.StepId).HasMaxLength(224);
            builder.Property(x => x.Version).HasMaxLength(224);
        }
    }
}
