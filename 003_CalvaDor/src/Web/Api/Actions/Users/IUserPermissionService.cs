/*
 * Declares three permission lookups by id: two return a UserPermissionSet and one returns a list
 * of PermissionExport entries. A companion static class holds four string constants keyed to
 * projects, environments, tenants and project groups, so callers share one spelling of each.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions.Users
{
    public interface IUserPermissionService
    {
        UserPermissionSet GetUserPermissions(string id);
        UserPermissionSet GetUserPermissionsConfiguration(string id);
        List<PermissionExport> GetUserPermissionsExport(string id);
    }

    public static class UserPermissionsConstants
    {
        public const string AllProjects = "projects-all";
        public const string AllEnvironments = "environments-all";
        public const string AllTenants = "tenants-all";
        public const string AllProjectGroups = "projectgroups-all";
    }
}
