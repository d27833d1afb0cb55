/*
 * Holds a user's space permissions with their restrictions, system permissions and team
 * references.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserPermissionSet
    {
        public Dictionary<Permission, List<UserPermissionRestriction>> SpacePermissions { get; set; }
        public List<Permission> SystemPermissions { get; set; }
        public List<ProjectedTeamReferenceDataItem> Teams { get; set; }
    }
}
