using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Toggles;

class FeatureToggleEntityTypeConfiguration : IEntityTypeConfiguration<FeatureToggle>
{
    public void Configure(EntityTypeBuilder<FeatureToggle> builder)
    {
        //Primary Key for domain entity
        builder.HasKey(x => x.Id);

        // Concurrency DataVersion for optimistic concurrency
        builder.Property(x => x.DataVersion)
            .IsRowVersion();

        // Environments are owned by the toggle, so they are saved and loaded only through it,
        // keyed by toggle and environment.
        builder.OwnsMany(x => x.Environments, ts =>
        {
            ts.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId });  // composite primary key for dependent entity
            ts.WithOwner()                                                                                                 // explicit navigation
                .HasForeignKey(k => k.FeatureToggleId);                                                                    // explicit foreign key

            // Included and excluded tenants share one type, so each gets its own table to keep the
            // two sets apart.
            ts.OwnsMany(x => x.Tenants, tst =>
            {
                tst.ToTable("FeatureToggleTenant");
                tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.TenantId });  // composite primary key for dependent entity
                tst.WithOwner()                                                                                                 // explicit navigation
                    .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });                          // explicit foreign key
            });

            ts.OwnsMany(x => x.ExcludedTenants, tst =>
            {
                tst.ToTable("ExcludedFeatureToggleTenant");
                tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.TenantId });  // composite primary key for dependent entity
                tst.WithOwner()                                                                                                 // explicit navigation
                    .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });                          // explicit foreign key
            });

            ts.OwnsMany(x => x.Segments, tst =>
            {
                // Key and value are both part of the key, so one segment key may carry several
                // values but not the same value twice.
                tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.Key, x.Value });  // composite primary key for dependent entity
                tst.WithOwner()                                                                                                 // explicit navigation
                    .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });                          // explicit foreign key
            });
        });
    }
}
