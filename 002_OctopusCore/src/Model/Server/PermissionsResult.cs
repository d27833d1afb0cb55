/*
 * Result types for permission lookups. An abstract base carries an IsComplete flag set at
 * construction. Three subclasses add team memberships, space permissions with optional restriction
 * lists, or system permissions. Each stores the collection it is given by reference, without
 * copying it.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Server
{
    public abstract class PermissionsResult
    {
        protected PermissionsResult(bool isComplete)
        {
            IsComplete = isComplete;
        }

        /// <summary>
        /// Set once through the subclass constructor and never changed afterwards.
        /// </summary>
        public bool IsComplete { get; }
    }

    public class TeamMembership : PermissionsResult
    {
        public TeamMembership(List<ProjectedTeamReferenceDataItem> projectedTeams, bool isTeamsComplete) : base(isTeamsComplete)
        {
            Teams = projectedTeams;
        }

        public List<ProjectedTeamReferenceDataItem> Teams { get; }
    }

    public class SpacePermissions : PermissionsResult
    {
        /// <summary>
        /// Each permission maps to a list of restrictions, and that list may be null.
        /// </summary>
        public SpacePermissions(Dictionary<Permission, List<UserPermissionRestriction>?> spacePermissions, bool isSpacePermissionsComplete) : base(isSpacePermissionsComplete)
        {
            Permissions = spacePermissions;
        }

        public Dictionary<Permission, List<UserPermissionRestriction>?> Permissions { get; }
    }

    public class SystemPermissions : PermissionsResult
    {
        public SystemPermissions(List<Permission> systemPermissions, bool isSystemPermissionsComplete) : base(isSystemPermissionsComplete)
        {
            Permissions = systemPermissions;
        }

        public List<Permission> Permissions { get; }
    }
}
