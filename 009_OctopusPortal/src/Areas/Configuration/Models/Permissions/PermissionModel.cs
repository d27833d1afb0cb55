/*
 * Turns one permission into an index row. CreateFrom copies the permission's id, action and
 * disabled flag, attaches the group, project and environment the caller has already resolved, and
 * takes the display verb from Permission.GetPermissionInfo.
 */
namespace Octopus.Portal.Areas.Configuration.Models.Permissions
{
    using Core.Model;
    using Core.Model.Security;
    using Groups;
    using Octopus.Portal.Models;

    public class PermissionModel 
    {
        public string Id { get; set; }
        public PermissionAction Action { get; set; }
        /// <summary>
        /// CreateFrom leaves this at 0; IndexModelBuilder numbers the rows from 1 after building
        /// them.
        /// </summary>
        public int Priority { get; set; }
        public string Verb { get; set; }
        public GroupModel Group { get; set; }
        public ProjectResource Project { get; set; }
        public EnvironmentResource Environment { get; set; }
        public bool AppliesToProjects { get; set; }
        public bool AppliesToEnvironments { get; set; }
        public bool IsDisabled { get; set; }

        /// <summary>
        /// The Applies flags come from the permission's interfaces, not from whether project or
        /// environment is null. So a row can apply to projects yet show no project when its id was
        /// blank or unmatched.
        /// </summary>
        public static PermissionModel CreateFrom(Permission permission, GroupModel group, ProjectResource project, EnvironmentResource environment)
        {
            return new PermissionModel
            {
                Id = permission.Id,
                Action = permission.Action,
                Group = group,
                Project = project,
                Environment = environment,
                AppliesToEnvironments = permission is IRegardingEnvironment,
                AppliesToProjects = permission is IRegardingProject,
                Verb = Permission.GetPermissionInfo(permission).Verb,
                IsDisabled = permission.IsDisabled,
            };
        }
    }
}
