/*
 * Builds an OctopusPrincipal for a user or for a single team, reading spaces, teams and roles
 * through a full-table cache inside a relational transaction. The user path first works out which
 * team ids the user belongs to, while the team path takes the one team id it is given. Both paths
 * then check the license's permissions mode. In Restricted mode they use an unrestricted
 * permission set built from the permission scopes. In any other mode they narrow the scoped roles
 * to those teams and load projects, tenants and environments only for the spaces those roles name,
 * plus the system partition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Environments;
using Octopus.Core.Permissions;
using Octopus.Core.Permissions.RestrictedPermissions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Security
{
    /// <summary>
    /// The two IPermissionScopes parameters have separate uses: restrictions is passed to
    /// AllPartitionsPermissionSet.Create, and permissionScopes to
    /// UnrestrictedAllPartitionsPermissionSet.
    /// </summary>
    public class OctopusPrincipalLoader(
        IRawRelationalStore systemRelationalStore,
        IRawFullTableCache rawFullTableCache,
        IPermissionScopes restrictions,
        ICachedLicenseChecker cachedLicenseChecker,
        IPermissionScopes permissionScopes,
        ILogger logger)
        : IOctopusPrincipalLoader
    {
        /// <summary>
        /// Loading by id and building the principal run in two separate transactions, because
        /// GetUser opens and disposes its own.
        /// </summary>
        public async Task<OctopusPrincipal?> GetPrincipalForUser(UserId userId, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken)
        {
            var user = await GetUser(userId, cancellationToken);

            if (user is null)
            {
                return null;
            }
            return await GetPrincipalForUser(user, sourceDescriptor, cancellationToken);
        }

        public async Task<OctopusPrincipal?> GetPrincipalForUser(IUser user, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken)
        {
            // Every cache read below goes through this transaction's DbContext, so the transaction
            // must stay open until the permission set has been built.
            using var transaction = await systemRelationalStore.BeginTransactionAsync(nameof(OctopusPrincipalLoader) + '.' + nameof(GetPrincipalForUser), cancellationToken);

            var allActiveSpaces = await ActiveSpaces(transaction, cancellationToken);

            // Teams, user roles and scoped user roles are read across all partitions, so roles
            // granted in every space are considered.
            var (teams, userRoles, scopedUserRoles) = await rawFullTableCache.Get<Team, string, UserRole, string, ScopedUserRole, string>(transaction.DbContext, SpacePartitionsDefinition.AllPartitions(), cancellationToken);
            // This one array is reused to log, to filter scoped roles and to become the
            // principal's team references.
            var thisUsersTeamIds = user.FilterToTeamIdsUserIsMemberOf(teams).ToArray()!;
            logger.Verbose("User {UserId} ({UserName}) is a member of {Teams}", ((Octopus.Data.Model.IId<UserId>)user).Id, user.DisplayName, thisUsersTeamIds);

            // In Restricted mode no roles are evaluated and CreatePermissionSet is skipped, so the
            // projects, tenants and environments lookup never runs.
            var permissionSet = cachedLicenseChecker.GetPermissionsMode() == LicenseKey.PermissionsMode.Restricted
                ? new UnrestrictedAllPartitionsPermissionSet(permissionScopes)
                : await CreatePermissionSet(transaction, allActiveSpaces, userRoles, scopedUserRoles, thisUsersTeamIds, cancellationToken);
            
            return OctopusPrincipal.CreateFrom(user, permissionSet, sourceDescriptor, new ReferenceCollection(thisUsersTeamIds));
        }

        public async Task<OctopusPrincipal?> GetPrincipalForTeam(string teamId, AuthenticationSourceDescriptor authenticationSourceDescriptor, CancellationToken cancellationToken)
        {
            using var transaction = await systemRelationalStore.BeginTransactionAsync(nameof(OctopusPrincipalLoader) + '.' + nameof(GetPrincipalForTeam), cancellationToken);

            var allActiveSpaces = await ActiveSpaces(transaction, cancellationToken);

            var (userRoles, scopedUserRoles) = await rawFullTableCache.Get<UserRole, string, ScopedUserRole, string>(transaction.DbContext, SpacePartitionsDefinition.AllPartitions(), cancellationToken);
            
            var permissionSet = cachedLicenseChecker.GetPermissionsMode() == LicenseKey.PermissionsMode.Restricted
                ? new UnrestrictedAllPartitionsPermissionSet(permissionScopes)
                : await CreatePermissionSet(transaction, allActiveSpaces, userRoles, scopedUserRoles, [teamId], cancellationToken);
            
            // A team principal has the built-in system user as its identity and the given team id
            // as its only team reference.
            return OctopusPrincipal.CreateFrom(User.SystemUser, permissionSet, authenticationSourceDescriptor, new ReferenceCollection(teamId));
        }

        async Task<IAllPartitionsPermissionSet> CreatePermissionSet(IRawRelationalTransaction transaction,
                                                                    IReadOnlyList<Space> allActiveSpaces,
                                                                    IEnumerable<UserRole> allUserRoles,
                                                                    IEnumerable<ScopedUserRole> allScopedUserRoles,
                                                                    string[] thisUserTeamIds,
                                                                    CancellationToken cancellationToken)
        {
            // Keeps only the scoped roles granted to one of the given teams; for example, teams
            // [T1] with scoped roles on T1 and T2 keeps just the T1 role.
            var thisUserScopedRoles = allScopedUserRoles
                .Where(sur => thisUserTeamIds.Contains(sur.TeamId))
                .ToList();
            
            var usefulScopedRoleIds = thisUserScopedRoles.Select(sur => sur.Id).ToList();
            logger.Verbose("Applicable scoped user roles {ScopedUserRoles}", usefulScopedRoleIds);
            
            var spaceIdsThisUserMightHaveAccessTo = thisUserScopedRoles
                .Select(sur => sur.SpaceId)
                .ToHashSet();
            logger.Verbose("Applicable spaces {Spaces}", spaceIdsThisUserMightHaveAccessTo);
            
            // Only spaces in allActiveSpaces whose id appears among those roles become partitions,
            // so a role naming any other space id brings in no projects, tenants or environments.
            var partitionDefinition = SpacePartitionsDefinition
                .SpecificSpaces(allActiveSpaces
                    .Where(sp => spaceIdsThisUserMightHaveAccessTo.Contains(sp.Id.ToSpaceId()))
                    .ToArray())
                .AddSystem(); // We always want to be able to read the system partition
            
            // These lookups are limited to the partitions built above, so their cost grows with
            // the spaces the user's roles name, not with all spaces.
            var (projects, tenants, environments) = await rawFullTableCache.Get<Project, string, Tenant, string, EphemeralDeploymentEnvironment, string>(transaction.DbContext, partitionDefinition, cancellationToken);
            
            // Keeps each user role that at least one kept scoped role points to; Distinct removes
            // duplicates from the result.
            var thisUserUserRoles = allUserRoles
                .Where(ur => thisUserScopedRoles.Any(sr => sr.UserRoleId == ur.Id))
                .Distinct()
                .ToList();

            return AllPartitionsPermissionSet.Create(thisUserScopedRoles, thisUserUserRoles, projects, tenants, environments, restrictions);
        }

        async Task<IReadOnlyList<Space>> ActiveSpaces(IRawRelationalTransaction queryExecutor, CancellationToken cancellationToken)
        {
            // Reads the Space rows held in the system partition through the full-table cache; the
            // result applies no further filtering.
            return await rawFullTableCache.Get<Space, string>(queryExecutor.DbContext, SpacePartitionsDefinition.SystemOnly(), cancellationToken);
        }
        
        async Task<User?> GetUser(UserId userId, CancellationToken cancellationToken)
        {
            // When this returns null, the id-based GetPrincipalForUser returns null without
            // opening the main transaction.
            using var transaction = await systemRelationalStore.BeginTransactionAsync(nameof(OctopusPrincipalLoader), cancellationToken);
            
            return await transaction.LoadAsync<User, UserId>(userId, cancellationToken);
        }
    }
}
