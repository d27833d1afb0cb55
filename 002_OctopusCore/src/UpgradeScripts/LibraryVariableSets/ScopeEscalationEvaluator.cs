/*
 * Decides whether a scoped user role grants a permission without restriction along one scoping
 * dimension. IsUnrestricted is static and reads only its arguments, so it can be called without an
 * instance; the constructor only stores its two dependencies.
 */
using System;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Extensions;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class ScopeEscalationEvaluator
    {
        private readonly IDbPermissionScopes permissionScopes;
        readonly UsersUnmodifiedAccessForLvsMigration unmodifiedAccessData;

        public ScopeEscalationEvaluator(IDbPermissionScopes permissionScopes, UsersUnmodifiedAccessForLvsMigration unmodifiedAccessData)
        {
            this.permissionScopes = permissionScopes;
            this.unmodifiedAccessData = unmodifiedAccessData;
        }

        /// <summary>
        /// Each case checks only the id lists that belong to that relationship. For example, a role
        /// with environments {E1} and no projects, groups or tenants is unrestricted for Projects
        /// but restricted for Environments.
        /// </summary>
        public static bool IsUnrestricted(ScopedUserRoleForLvsMigration scopedUserRole, bool appliesToProjectsViaTenants, PermissionScopeRelationshipForLvsMigration scopeRelationship)
        {
            switch(scopeRelationship)
            {
                case PermissionScopeRelationshipForLvsMigration.Projects:
                    // With appliesToProjectsViaTenants set, tenant ids also count as a
                    // restriction. A role listing only tenant T1 is restricted here, but
                    // unrestricted when the flag is false.
                    return appliesToProjectsViaTenants ? 
                        scopedUserRole.ProjectGroupIds.Concat(scopedUserRole.ProjectIds).Concat(scopedUserRole.TenantIds.ToReferenceCollection()).None() :
                        scopedUserRole.ProjectGroupIds.Concat(scopedUserRole.ProjectIds).ToReferenceCollection().None();
                case PermissionScopeRelationshipForLvsMigration.ProjectGroups:
                    return scopedUserRole.ProjectGroupIds.None();
                case PermissionScopeRelationshipForLvsMigration.Tenants:
                    return scopedUserRole.TenantIds.None();
                case PermissionScopeRelationshipForLvsMigration.ProjectsViaTenants:
                    return !scopedUserRole.ProjectIds.Any() && !scopedUserRole.ProjectGroupIds.Any() && scopedUserRole.TenantIds.None();
                case PermissionScopeRelationshipForLvsMigration.Environments:
                    return scopedUserRole.EnvironmentIds.None();
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null);
            }
        }
    }
}
