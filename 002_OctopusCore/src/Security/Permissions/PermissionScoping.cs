/*
 * Flags form of the scopes. For example, Projects | Environments = 1 + 8 = 9, and None is 0.
 */
using System;

namespace Octopus.Core.Security.Permissions;

[Flags]
public enum PermissionScoping
{
    None = 0,
    Projects = 1,
    ProjectGroups = 2,
    Tenants = 4,
    Environments = 8,
    ProjectsViaTenants = 16
}
