/*
 * Maps every space-default retention policy type into one shared table, with RetentionType as the
 * discriminator column. The base configuration registers each concrete subclass and its
 * discriminator value, and marks DataVersion as the row version. Each subclass configuration then
 * attaches its type to that hierarchy and names its own Strategy, QuantityToKeep and RetentionUnit
 * columns. Because each subclass declares these properties itself, the explicit column names point
 * the same-named properties of sibling types at the same column names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Policies;

namespace Octopus.Core.Model.Retention;

public class RetentionDefaultEntityTypeConfiguration : IEntityTypeConfiguration<RetentionPolicyBase>
{
    public void Configure(EntityTypeBuilder<RetentionPolicyBase> builder)
    {
        // The stored RetentionType value decides which subclass EF creates when it reads a row. A
        // new policy subclass needs its own HasValue entry here, or its rows cannot be told apart
        // from the others.
        builder.HasDiscriminator(r => r.RetentionType)
            .HasValue<SpaceDefaultMachinePackageCacheRetentionPolicy>(RetentionType.MachinePackageCache)
            .HasValue<SpaceDefaultLifecycleTentacleRetentionPolicy>(RetentionType.LifecycleTentacle)
            .HasValue<SpaceDefaultLifecycleReleaseRetentionPolicy>(RetentionType.LifecycleRelease)
            .HasValue<SpaceDefaultRunbookRetentionPolicy>(RetentionType.RunbookRetention);
        
        // IsRowVersion makes DataVersion a concurrency token that is generated on each update, so
        // saving a policy loaded before another save fails with a concurrency exception instead of
        // overwriting that save.
        builder.Property(r => r.DataVersion).IsRowVersion();
    }
}

internal class MachinePackageCacheEntityTypeConfiguration : IEntityTypeConfiguration<SpaceDefaultMachinePackageCacheRetentionPolicy>
{
    public void Configure(EntityTypeBuilder<SpaceDefaultMachinePackageCacheRetentionPolicy> builder)
    {
        // HasBaseType puts this type in the RetentionPolicyBase hierarchy, so it shares the
        // RetentionDefault table and discriminator rather than getting a table of its own.
        builder.HasBaseType<RetentionPolicyBase>();
        // Only Strategy is mapped for the package cache policy; the other three subclasses also
        // map QuantityToKeep and RetentionUnit.
        builder.Property(r => r.Strategy).HasColumnName(nameof(SpaceDefaultMachinePackageCacheRetentionPolicy.Strategy));
    }
}

internal class LifecycleTentacleRetentionEntityTypeConfiguration : IEntityTypeConfiguration<SpaceDefaultLifecycleTentacleRetentionPolicy>
{
    public void Configure(EntityTypeBuilder<SpaceDefaultLifecycleTentacleRetentionPolicy> builder)
    {
        builder.HasBaseType<RetentionPolicyBase>();
        // Each column is named after its property with nameof, so renaming the property in the
        // class also renames the database column.
        builder.Property(r => r.Strategy).HasColumnName(nameof(SpaceDefaultLifecycleTentacleRetentionPolicy.Strategy));
        builder.Property(r => r.QuantityToKeep)
            .HasColumnName(nameof(SpaceDefaultLifecycleTentacleRetentionPolicy.QuantityToKeep));
        builder.Property(r => r.RetentionUnit)
            .HasColumnName(nameof(SpaceDefaultLifecycleTentacleRetentionPolicy.RetentionUnit));
    }
}

internal class ReleaseRetentionEntityTypeConfiguration : IEntityTypeConfiguration<SpaceDefaultLifecycleReleaseRetentionPolicy>
{
    public void Configure(EntityTypeBuilder<SpaceDefaultLifecycleReleaseRetentionPolicy> builder)
    {
        builder.HasBaseType<RetentionPolicyBase>();
        builder.Property(r => r.Strategy).HasColumnName(nameof(SpaceDefaultLifecycleReleaseRetentionPolicy.Strategy));
        builder.Property(r => r.QuantityToKeep)
            .HasColumnName(nameof(SpaceDefaultLifecycleReleaseRetentionPolicy.QuantityToKeep));
        builder.Property(r => r.RetentionUnit)
            .HasColumnName(nameof(SpaceDefaultLifecycleReleaseRetentionPolicy.RetentionUnit));
    }
}

internal class RunbookEntityTypeConfiguration : IEntityTypeConfiguration<SpaceDefaultRunbookRetentionPolicy>
{
    public void Configure(EntityTypeBuilder<SpaceDefaultRunbookRetentionPolicy> builder)
    {
        builder.HasBaseType<RetentionPolicyBase>();
        builder.Property(p => p.Strategy).HasColumnName(nameof(SpaceDefaultRunbookRetentionPolicy.Strategy));
        builder.Property(r => r.QuantityToKeep)
            .HasColumnName(nameof(SpaceDefaultRunbookRetentionPolicy.QuantityToKeep));
        builder.Property(r => r.RetentionUnit)
            .HasColumnName(nameof(SpaceDefaultRunbookRetentionPolicy.RetentionUnit));
    }
}
