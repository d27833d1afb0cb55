/*
 * Maps ScopedUserRole for Entity Framework Core. Each of its four scope collections is an owned
 * collection in its own table, with rows tied to the role by a ScopedUserRoleId foreign key.
 * DataVersion is marked as generated by the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Users;

public class ScopedUserRoleEntityTypeConfiguration : IEntityTypeConfiguration<ScopedUserRole>
{
    public void Configure(EntityTypeBuilder<ScopedUserRole> builder)
    {
        builder.OwnsMany(scopedUserRole => scopedUserRole.ProjectGroupsInScope, ownershipBuilder =>
        {
            ownershipBuilder.WithOwner().HasForeignKey("ScopedUserRoleId");
            // The composite key of role id plus project group id lets a project group appear only
            // once per role. The other three collections use the same pattern.
            ownershipBuilder.HasKey("ScopedUserRoleId", "ProjectGroupId");
        });

        builder.OwnsMany(scopedUserRole => scopedUserRole.ProjectsInScope, ownershipBuilder =>
        {
            ownershipBuilder.WithOwner().HasForeignKey("ScopedUserRoleId");
            ownershipBuilder.HasKey("ScopedUserRoleId", "ProjectId");
        });

        builder.OwnsMany(scopedUserRole => scopedUserRole.DeploymentEnvironmentsInScope, ownershipBuilder =>
        {
            ownershipBuilder.WithOwner().HasForeignKey("ScopedUserRoleId");
            ownershipBuilder.HasKey("ScopedUserRoleId", "DeploymentEnvironmentId");
        });

        builder.OwnsMany(scopedUserRole => scopedUserRole.TenantsInScope, ownershipBuilder =>
        {
            ownershipBuilder.WithOwner().HasForeignKey("ScopedUserRoleId");
            ownershipBuilder.HasKey("ScopedUserRoleId", "TenantId");
        });

        // ValueGeneratedOnAddOrUpdate tells EF the database produces a new DataVersion on every
        // insert and update, so EF reads it back after saving instead of writing it.
        builder.Property(scopedUserRole => scopedUserRole.DataVersion).ValueGeneratedOnAddOrUpdate();
    }
}
