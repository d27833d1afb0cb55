/*
 * Marks a class with one to four permissions and a scoping, and refuses any permission that cannot
 * apply at Space level. Each public constructor packs its arguments into an array and hands it to
 * the private constructor, which checks the list and stores it.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Permissions;

/// <summary>
/// AllowMultiple lets one class carry several of these attributes, for example one for each
/// scoping.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
public class ApplicableSpacePermissionsAttribute : Attribute
{
    public IReadOnlyList<Permission> Permissions { get; }
    public PermissionScoping ScopedTo { get; }

    public ApplicableSpacePermissionsAttribute(Permission permission, PermissionScoping scope) : this(new[] { permission }, scope)
    {
    }

    public ApplicableSpacePermissionsAttribute(Permission permission1, Permission permission2, PermissionScoping scope) : this(new[] { permission1, permission2 }, scope)
    {
    }

    public ApplicableSpacePermissionsAttribute(Permission permission1, Permission permission2, Permission permission3, PermissionScoping scope) : this(new[] { permission1, permission2, permission3 }, scope)
    {
    }

    public ApplicableSpacePermissionsAttribute(Permission permission1, Permission permission2, Permission permission3, Permission permission4, PermissionScoping scope) : this(new[] { permission1, permission2, permission3, permission4 }, scope)
    {
    }

    ApplicableSpacePermissionsAttribute(IReadOnlyList<Permission> permissions, PermissionScoping scope)
    {
        // Attributes are built when they are read through reflection, so this exception is raised
        // at that point, not at compile time.
        if (permissions.Any(p => !p.CanApplyAtSpaceLevel()))
            throw new ArgumentException("Only permissions that can apply at Space-level are allowed.");
        Permissions = permissions;
        ScopedTo = scope;
    }
}
