/*
 * Maps all resource manifests into one table keyed by Id and tells the two execution kinds apart
 * by an ExecutionType string column. GroupVersionKind is an owned type, so its Group, Version and
 * Kind are stored with the manifest row rather than as a separate entity, each capped at 253
 * characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Model.Kubernetes;

public class KubernetesResourceManifestEntityTypeConfiguration : IEntityTypeConfiguration<KubernetesResourceManifest>
{
    const int KubernetesCommonCharacterLimit = 253;

    public void Configure(EntityTypeBuilder<KubernetesResourceManifest> builder)
    {
        builder.HasKey(x => x.Id);
        
        builder.OwnsOne(e => e.GroupVersionKind, e =>
        {
            e.Property(gv => gv.Group).HasMaxLength(KubernetesCommonCharacterLimit);
            e.Property(gv => gv.Version).HasMaxLength(KubernetesCommonCharacterLimit);
            e.Property(gv => gv.Kind).HasMaxLength(KubernetesCommonCharacterLimit);
        });
        
        builder.HasDiscriminator<string>("ExecutionType")
            .HasValue<DeploymentKubernetesResourceManifest>("Deployment")
            .HasValue<RunbookRunKubernetesResourceManifest>("RunbookRun");
    }
}
