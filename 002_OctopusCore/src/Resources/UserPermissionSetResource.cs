/*
 * An API shape that maps each space permission to its restrictions, where a restriction list may
 * be null. Beside it sit a list of system permissions, the user's teams, and two completeness
 * flags. Every collection starts empty.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// A user's permission set as the API returns it.
    /// </summary>
    public class UserPermissionSetResource : Resource
    {
        public Dictionary<Permission, List<UserPermissionRestriction>?> SpacePermissions { get; set; } = new();
        public List<Permission> SystemPermissions { get; set; } = new();
        public List<ProjectedTeamReferenceDataItem> Teams { get; set; } = new();
        public bool IsTeamsComplete { get; set; }
        public bool IsPermissionsComplete { get; set; }
    }
}
