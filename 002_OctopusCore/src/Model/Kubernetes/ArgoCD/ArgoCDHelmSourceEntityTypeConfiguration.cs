/*
 * Configures EF Core to store ArgoCDHelmApplicationSource.Path in a column explicitly named Path.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Kubernetes.ArgoCD
{
    public class ArgoCDHelmSourceEntityTypeConfiguration : IEntityTypeConfiguration<ArgoCDHelmApplicationSource>
    {
        public void Configure(EntityTypeBuilder<ArgoCDHelmApplicationSource> builder)
        {
            builder.Property(e => e.Path).HasColumnName(nameof(ArgoCDHelmApplicationSource.Path));
        }
    }
}
