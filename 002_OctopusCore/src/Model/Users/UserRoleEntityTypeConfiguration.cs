/*
 * Tells EF Core how to map UserRole: how its DataVersion column behaves and how its two permission
 * collections are stored as owned entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Users;

public class UserRoleEntityTypeConfiguration : IEntityTypeConfiguration<UserRole>
{
    public void Configure(EntityTypeBuilder<UserRole> builder)
    {
        // IsRowVersion makes the database generate the value, and IsConcurrencyToken(false) then
        // stops EF from comparing it on update or delete, so a stale version raises no concurrency
        // exception.
        builder.Property(e => e.DataVersion)
            .IsRowVersion()
            .IsConcurrencyToken(false);

        // The composite key of owner id and Permission lets a role hold each permission only once;
        // the same rule applies to system permissions below.
        builder.OwnsMany(r => r.GrantedSpacePermissions, b =>
        {
            b.HasKey("UserRoleId", nameof(UserRoleSpacePermission.Permission));
        });

        builder.OwnsMany(r => r.GrantedSystemPermissions, b =>
        {
            b.HasKey("UserRoleId", nameof(UserRoleSystemPermission.Permission));
        });
    }
}
