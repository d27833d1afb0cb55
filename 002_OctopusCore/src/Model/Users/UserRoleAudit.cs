/*
 * Read-only snapshot of a UserRole for auditing, copied once in the constructor; the permission
 * collections pass through the converters' Audit methods into Permission lists, and LastModified
 * and DataVersion are left out, unlike the export model.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Users;

public class UserRoleAudit
{
    public UserRoleAudit(UserRole input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        CanBeDeleted = input.CanBeDeleted;
        GrantedSpacePermissions = UserRoleSpacePermissionConverter.Audit(input.GrantedSpacePermissions);
        GrantedSystemPermissions = UserRoleSystemPermissionConverter.Audit(input.GrantedSystemPermissions);
    }

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public List<Permission> GrantedSpacePermissions { get; }
    public List<Permission> GrantedSystemPermissions { get; }
    public bool CanBeDeleted { get; }
}
