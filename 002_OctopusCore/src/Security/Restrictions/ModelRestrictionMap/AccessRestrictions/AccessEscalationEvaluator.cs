using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    /// <summary>
    /// Works out which permissions a ScopedUserRole change would add beyond what the acting
    /// principal already holds, by system permission, space permission or wider scope. An empty
    /// result means no escalation.
    /// </summary>
    public class AccessEscalationEvaluator : IAccessEscalationEvaluator
    {
        readonly IPermissionScopes permissionScopes;
        readonly ILogger logger;

        public AccessEscalationEvaluator(IPermissionScopes permissionScopes, ILogger logger)
        {
            this.permissionScopes = permissionScopes;
            this.logger = logger;
        }

        public IEnumerable<PermissionEscalation> GetPermissionsThatResultedInEscalation(
            IOctopusQueryExecutor queryExecutor,
            ISystemPartitionPrincipal principal,
            UserRole changedUserRole)
        {
            // Holders of AdministerSystem are exempt, so nothing is ever reported for them and no
            // queries run.
            if (PrincipalHasAdministerSystem(principal)) return Array.Empty<PermissionEscalation>();

            // Reads every ScopedUserRole and UserRole across all space partitions with full
            // permissions, so assignments the principal cannot see still count.
            var asUserWithAllPermissionsInAllPartitions = queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

            // Only assignments that use the changed role are affected by a change to that role.
            var affectedScopedUserRoles = asUserWithAllPermissionsInAllPartitions
                .Query<ScopedUserRole>()
                .Where(sur => sur.UserRoleId == changedUserRole.Id)
                .ToList();

            IDictionary<string, UserRole> GetExistingUserRolesPlusTheOneBeingModified()
            {
                var userRoles = asUserWithAllPermissionsInAllPartitions
                    .Query<UserRole>()
                    .ToDictionary(x => x.Id);
                // Ok, we have to merge two ideas of the userroles.  The one on the ScopedUserRole has all the permissions
                // that the user requested, but that might not be valid and will get stripped to only valid values.
                // If we detected an escalation based on that, we'd be giving false positives, so lets use the real
                // user role, which has only the valid permissions.
                // But in the case the escalation belongs to this UserRole we must use the user requested changes...
                userRoles[changedUserRole.Id] = changedUserRole;
                return userRoles;
            }

            // Loaded from the principal's current, unmodified access, which is the baseline every
            // new permission is compared against.
            var unmodifiedAccessData = UsersUnmodifiedAccess.Load(queryExecutor, principal, logger);
            return GetPermissionsThatResultedInEscalation(unmodifiedAccessData, affectedScopedUserRoles, GetExistingUserRolesPlusTheOneBeingModified());
        }

        public IEnumerable<PermissionEscalation> GetPermissionsThatResultedInEscalation(
            IOctopusQueryExecutor queryExecutor,
            ISystemPartitionPrincipal principal,
            List<ScopedUserRole> affectedScopedUserRoles)
        {
            if (PrincipalHasAdministerSystem(principal)) return Array.Empty<PermissionEscalation>();

            var unmodifiedAccessData = UsersUnmodifiedAccess.Load(queryExecutor, principal, logger);
            // These roles come from the system context, so the roles the affected assignments
            // point at are judged as currently stored.
            var affectedUserRoles = queryExecutor.AsUserWithAllPermissions()
                .ForSystemContext()
                .Query<UserRole>()
                .ToDictionary(x => x.Id);
            return GetPermissionsThatResultedInEscalation(unmodifiedAccessData, affectedScopedUserRoles, affectedUserRoles);
        }

        private IEnumerable<PermissionEscalation> GetPermissionsThatResultedInEscalation(
                UsersUnmodifiedAccess unmodifiedAccessData,
                List<ScopedUserRole> affectedScopedUserRoles,
                IDictionary<string, UserRole> affectedUserRoles)
        {
            var unmodifiedSystemPermissions = unmodifiedAccessData.SystemPermissions();
            // Pools the system permissions of every role the affected assignments reference,
            // across all spaces, and keeps only those the principal lacks. The hash set collapses
            // duplicates, so each permission is reported once.
            PermissionEscalation[] GetAdditionalSystemPermissions()
            {
                var allNewUserRoleIdsFromAllSpaces = affectedScopedUserRoles.Select(u => u.UserRoleId);
                return affectedUserRoles.Select(x => x.Value)
                    .Where(u => allNewUserRoleIdsFromAllSpaces.Contains(u.Id))
                    .SelectMany(u => u.GetSystemPermissions())
                    .ToHashSet()
                    .Except(unmodifiedSystemPermissions)
                    .Select(PermissionEscalation.AdditionalSystemPermission)
                    .ToArray();
            }

            var escalatedSystemPermissions = GetAdditionalSystemPermissions();

            // If we would end up with system scope permissions, we can stop here, as we already have an escalation that we need them to back out.
            bool HaveAdditionalSystemScopeEscalation()
            {
                // So if there is an escalation on Administer System, and we initially had Configure Server
                // then we've got an escalation that they need to back out. 
                return escalatedSystemPermissions.Select(p => p.Permission).Contains(Permission.AdministerSystem) &&
                    unmodifiedSystemPermissions.Contains(Permission.ConfigureServer);
            }

            if (HaveAdditionalSystemScopeEscalation()) return escalatedSystemPermissions;

            IEnumerable<PermissionEscalation> GetExpandedScopePermissions()
            {
                PermissionEscalation[] GetAdditionalSpacePermissions(SpaceId spaceId, string userRoleId)
                {
                    var existingPermissionsForSpace = unmodifiedAccessData.SpacePermissions(spaceId);
                    // The indexer throws if an assignment names a role id that is not in the
                    // dictionary.
                    IReadOnlySet<Permission> newSpacePermissions = affectedUserRoles[userRoleId].GetSpacePermissions();
                    // Compared per space. For example, holding A and B in a space while the role
                    // grants A, B and C reports only C.
                    var escalatedPermissions = newSpacePermissions.Except(existingPermissionsForSpace).ToArray();
                    if (escalatedPermissions.Length != 0)
                    {
                        logger.Verbose("Escalation detected with existing: {ExistingPermissions} new: {NewSpacePermissions}", existingPermissionsForSpace, newSpacePermissions);
                    }
                    return escalatedPermissions.Select(PermissionEscalation.AdditionalSpacePermission).ToArray();
                }

                // Built once per evaluation and shared across all affected assignments.
                var scopeEscalationEvaluator = new ScopeEscalationEvaluator(permissionScopes, unmodifiedAccessData);

                return affectedScopedUserRoles.SelectMany(scopedUserRoleBeingChecked =>
                {
                    var additionalSpacePermissions = GetAdditionalSpacePermissions(scopedUserRoleBeingChecked.SpaceId, scopedUserRoleBeingChecked.UserRoleId);

                    // We don't want to double up a detected escalation when the reason is that the user collected space permissions,
                    // hence the checking of existing additional escalated space permissions when detecting escalations due to scope expansions.
                    IEnumerable<PermissionEscalation> DetectEscalationsDueToScopeExpansions()
                    {
                        HashSet<Permission> GetSpacePermissionsNotAlreadyFoundToBeEscalations()
                        {
                            // Permissions already reported as additional space permissions are
                            // removed, so the same permission is not also reported as a scope
                            // expansion.
                            var alreadyDetectedAdditionalSpacePermissions = additionalSpacePermissions.Select(s => s.Permission).ToHashSet();
                            return affectedUserRoles[scopedUserRoleBeingChecked.UserRoleId]
                                .GetSpacePermissions()
                                .Where(p => !alreadyDetectedAdditionalSpacePermissions.Contains(p))
                                .ToHashSet();
                        }

                        return GetSpacePermissionsNotAlreadyFoundToBeEscalations()
                            .Where(permission => scopeEscalationEvaluator.HasScopeEscalated(permission, scopedUserRoleBeingChecked))
                            .Select(PermissionEscalation.ScopeExpansion);
                    }

                    // Union removes only repeats of the same instance, because
                    // PermissionEscalation does not override equality.
                    return additionalSpacePermissions.Union(DetectEscalationsDueToScopeExpansions());
                });
            }

            // The system and space results may both contain the same permission, because they
            // carry different categories.
            return escalatedSystemPermissions.Union(GetExpandedScopePermissions());
        }

        static bool PrincipalHasAdministerSystem(ISystemPartitionPrincipal principal)
        {
            return principal.HasPermission(Permission.AdministerSystem).IsAllowed;
        }
    }
}
