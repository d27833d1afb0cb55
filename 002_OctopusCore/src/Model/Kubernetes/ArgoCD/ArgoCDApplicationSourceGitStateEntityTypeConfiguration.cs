/*
 * Configures how EF Core stores ArgoCDApplicationSourceGitState: a one-to-one link to
 * ArgoCDApplicationSource through a composite key of application id and source index, the
 * ReplacedFiles and PatchedFiles collections as owned JSON columns, and DataVersion as the row
 * version for optimistic concurrency.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Kubernetes.ArgoCD;

#nullable enable
public record FileHash(string FilePath, string Hash);

public record FileJsonPatch(string FilePath, string JsonPatch);

public class ArgoCDApplicationSourceGitStateEntityTypeConfiguration :
    IEntityTypeConfiguration<ArgoCDApplicationSourceGitState>
{
    public void Configure(EntityTypeBuilder<ArgoCDApplicationSourceGitState> builder)
    {
        // The git state's foreign key is the pair of application id and source index, so each
        // application source has at most one git state row.
        builder.HasOne<ArgoCDApplicationSource>()
            .WithOne()
            .HasForeignKey<ArgoCDApplicationSourceGitState>(e => new { e.ArgoCDApplicationId, e.ArgoCDApplicationSourceIndex });

        builder.OwnsMany(x => x.ReplacedFiles, b => b.ToJson());
        builder.OwnsMany(x => x.PatchedFiles, b => b.ToJson());

        // A row version makes a save fail when the row was changed after it was loaded, rather
        // than silently overwriting the other change.
        builder.Property(r => r.DataVersion).IsRowVersion();
    }
}
