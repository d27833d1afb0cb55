/*
 * Tells EF Core to map ArgoCDDirectoryApplicationSource.Path to a column named Path, tying the
 * column name to the property through nameof.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public class ArgoCDDirectorySourceEntityTypeConfiguration : IEntityTypeConfiguration<ArgoCDDirectoryApplicationSource>
    {
        public void Configure(EntityTypeBuilder<ArgoCDDirectoryApplicationSource> builder)
        {
            builder.Property(e => e.Path).HasColumnName(nameof(ArgoCDDirectoryApplicationSource.Path));
        }
    }
}
