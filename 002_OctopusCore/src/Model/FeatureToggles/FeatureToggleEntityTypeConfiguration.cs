/*
 * Maps the FeatureToggle aggregate to tables for Entity Framework Core. Each toggle owns a list of
 * per-environment settings. Each environment setting in turn owns its tenant lists, tenant tag
 * lists and segments. Each owned collection has a composite key that starts with the key of its
 * owner.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.FeatureToggles
{
    internal class FeatureToggleEntityTypeConfiguration: IEntityTypeConfiguration<FeatureToggle>
    {
        public void Configure(EntityTypeBuilder<FeatureToggle> builder)
        {
            builder.HasKey(x => x.Id);
            // DataVersion is a row version, so two concurrent saves of the same toggle fail with a
            // concurrency error rather than one silently overwriting the other.
            builder.Property(x => x.DataVersion).IsRowVersion();

            builder.OwnsMany(x => x.Environments, ts =>
            {
                // The key pairs the toggle with the environment, so a toggle can hold at most one
                // settings entry per environment.
                ts.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId });
                ts.WithOwner()
                    .HasForeignKey(k => k.FeatureToggleId);

                ts.OwnsMany(x => x.Tenants, tst =>
                {
                    tst.ToTable("FeatureToggleTenant");
                    // Including TenantId in the key stops the same tenant from appearing twice for
                    // one toggle and environment. The excluded tenant table below applies the same
                    // rule.
                    tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.TenantId });
                    tst.WithOwner()
                        .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });
                    
                });
                
                ts.OwnsMany(x => x.ExcludedTenants, tst =>
                {
                    tst.ToTable("ExcludedFeatureToggleTenant");
                    tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.TenantId });
                    tst.WithOwner()
                        .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });
                    
                });
                
                // Tags are listed by canonical id in separate include and exclude tables. The key
                // rejects duplicate tags within one environment entry.
                ts.OwnsMany(fte => fte.TenantTags, x =>
                {
                    x.ToTable("FeatureToggleTenantTag");
                    x.HasKey(tt => new { tt.FeatureToggleId, tt.DeploymentEnvironmentId, tt.TagCanonicalId });
                    x.WithOwner()
                        .HasForeignKey(tt => new { tt.FeatureToggleId, tt.DeploymentEnvironmentId });
                    // The canonical id is required and stored with at most 110 characters.
                    x.Property(tt => tt.TagCanonicalId)
                        .HasMaxLength(110)
                        .IsRequired();
                });
                
                ts.OwnsMany(fte => fte.ExcludedTenantTags, x =>
                {
                    x.ToTable("ExcludedFeatureToggleTenantTag");
                    x.HasKey(tt => new { tt.FeatureToggleId, tt.DeploymentEnvironmentId, tt.TagCanonicalId });
                    x.WithOwner()
                        .HasForeignKey(tt => new { tt.FeatureToggleId, tt.DeploymentEnvironmentId });
                    x.Property(tt => tt.TagCanonicalId)
                        .HasMaxLength(110)
                        .IsRequired();
                });
                
                ts.OwnsMany(x => x.Segments, tst =>
                {
                    // Both Key and Value are part of the key, so one segment key can be listed
                    // with several different values, but the same key and value pair cannot appear
                    // twice. No table name is set for segments or environments, so Entity
                    // Framework Core's default table naming applies.
                    tst.HasKey(x => new { x.FeatureToggleId, x.DeploymentEnvironmentId, x.Key, x.Value });
                    tst.WithOwner()
                        .HasForeignKey(k => new { k.FeatureToggleId, k.DeploymentEnvironmentId });
                });
            });
        }
    }
}
