/*
 * Maps UserPermissionScope as a keyless entity read from the UserPermissionScopes view, so EF Core
 * queries it without tracking or saving it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Events
{
    public class UserPermissionScopeEntityTypeConfiguration : IEntityTypeConfiguration<UserPermissionScope>
    {
        public void Configure(EntityTypeBuilder<UserPermissionScope> builder)
        {
            builder.HasNoKey()
                .ToView("UserPermissionScopes");
        }
    }
}
