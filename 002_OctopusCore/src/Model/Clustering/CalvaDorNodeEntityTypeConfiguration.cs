/*
 * Configures how Entity Framework Core stores CalvaDorNode: Id up to 250 and Name up to 200
 * characters, with DataVersion as a row version that is not a concurrency token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Clustering
{
    public class CalvaDorNodeEntityTypeConfiguration : IEntityTypeConfiguration<CalvaDorNode>
    {
        public static readonly int IdColumnLength = 250;

        public void Configure(EntityTypeBuilder<CalvaDorNode> builder)
        {
            builder.Property(n => n.Id).HasMaxLength(IdColumnLength);
            builder.Property(n => n.Name).HasMaxLength(200);
            builder.Property(n => n.DataVersion).IsRowVersion().IsConcurrencyToken(false);
        }
    }
}
