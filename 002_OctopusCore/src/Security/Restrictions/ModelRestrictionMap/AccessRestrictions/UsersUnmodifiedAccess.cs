/*
 * Computes the space and system permissions a user holds through team membership, loading all
 * needed data once, up front. Load reads the user for the principal's id, and AllData then queries
 * every space partition for the user's teams, all scoped user roles, and each user role's granted
 * space and system permissions. The constructor groups the scoped user roles by space and keeps
 * only those whose team the user belongs to, either in that space or at system level. After
 * construction, the permission methods read only this in-memory map and AllData's lookup tables.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using static Microsoft.EntityFrameworkCore.RelationalQueryableExtensions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UsersUnmodifiedAccess
{
    /// <summary>
    /// Keyed by space id, with SystemPartition.Key standing in for a null space id. Each list holds
    /// only the scoped user roles reached through the user's teams.
    /// </summary>
    private readonly IReadOnlyDictionary<SpaceId, List<ScopedUserRole>> allThisUsersScopedUserRolesKeyedBySpaceId;

    private readonly AllData allData;
    private readonly ILogger logger;

    /// <summary>
    /// allData and logger are assigned before the grouping runs, because
    /// SpaceGroupedScopedUserRoles reads both.
    /// </summary>
    UsersUnmodifiedAccess(AllData allData, ILogger logger)
    {
        this.allData = allData;
        this.logger = logger;
        allThisUsersScopedUserRolesKeyedBySpaceId = SpaceGroupedScopedUserRoles();
    }

    public static UsersUnmodifiedAccess Load(IOctopusQueryExecutor queryExecutor, ISinglePartitionPrincipal principal, ILogger logger)
    {
        // The user is loaded in the system context with all permissions, so this lookup does not
        // depend on the principal's own access.
        var principalUserId = principal.Id.ToUserId();
        var permissionsLoadingUser = queryExecutor.ForSystemContext().AsUserWithAllPermissions().LoadRequired<User, UserId>(principalUserId);
        return new UsersUnmodifiedAccess(new AllData(queryExecutor, permissionsLoadingUser, logger), logger);
    }

    /// <summary>
    /// Takes the user's roles in the given space, or in the system partition when spaceId is null,
    /// and unions the space permissions of each distinct role id. A partition with no entry gives
    /// an empty set. If two scoped roles share one role id, that role's permissions are looked up
    /// only once.
    /// </summary>
    public HashSet<Permission> SpacePermissions(SpaceId? spaceId)
    {
        return GetScopedUserRolesInPartition(spaceId)
            .Select(x => x.UserRoleId)
            .Distinct()
            .Select(id => allData.GetUserRoleSpacePermissions(id))
            .SelectMany(u => u)
            .ToHashSet();
    }

    /// <summary>
    /// Unlike SpacePermissions, this takes role ids from every partition, so a system permission
    /// granted by a role held in any space is included.
    /// </summary>
    public HashSet<Permission> SystemPermissions()
    {
        return allThisUsersScopedUserRolesKeyedBySpaceId
            .SelectMany(x => x.Value.Select(u => u.UserRoleId))
            .Distinct()
            .Select(id => allData.GetUserRoleSystemPermissions(id))
            .SelectMany(u => u)
            .ToHashSet();
    }

    /// <summary>
    /// Keeps each matching scoped role separately, even when several of them share a role id.
    /// </summary>
    public ScopedUserRole[] ScopedUserRolesWithSpacePermission(SpaceId? spaceId, Permission permission)
    {
        return GetScopedUserRolesInPartition(spaceId)
            .Where(existingSur => allData.GetUserRoleSpacePermissions(existingSur.UserRoleId).Contains(permission))
            .ToArray();
    }

    IEnumerable<ScopedUserRole> GetScopedUserRolesInPartition(SpaceId? spaceId)
    {
        // A null space id maps to the same key that SpaceGroupedScopedUserRoles uses for
        // system-level entries.
        var key = spaceId ?? SystemPartition.Key;
        if (!allThisUsersScopedUserRolesKeyedBySpaceId.ContainsKey(key))
            return [];
        return allThisUsersScopedUserRolesKeyedBySpaceId[key];
    }

    Dictionary<SpaceId, List<ScopedUserRole>> SpaceGroupedScopedUserRoles()
    {
        if (logger.IsEnabled(LogEventLevel.Verbose))
        {
            var scopedUserRoleIds = allData.ScopedUserRoles.Select(sur => sur.Id).ToArray();
            logger.Verbose("Found scoped user roles: {ScopedUserRoles}", scopedUserRoleIds);
        }

        var spaces = allData.ScopedUserRoles.Select(sur => sur.SpaceId).ToHashSet();
        logger.Verbose("Found spaces: {Spaces}", spaces);

        if (logger.IsEnabled(LogEventLevel.Verbose))
        {
            var teamIds = allData.Teams.Select(t => t.Id);
            logger.Verbose("User is a member of {Teams}", teamIds);
        }

        // For each space, this lists the teams that count there: teams with no space id, plus
        // teams in that same space. For example, for space S it includes a system team and a team
        // in S, but not a team in another space.
        var teamIdsUserIsAMemberOfKeyedBySpace = spaces.ToDictionary(spaceId => spaceId ?? SystemPartition.Key, spaceId => allData.Teams.Where(t => t.SpaceId is null || t.SpaceId == spaceId).Select(x => x.Id).ToArray());

        // Each space seen among the scoped roles gets a key, so its list can be empty. SpaceId is
        // matched exactly, so a system-level scoped role lands only under SystemPartition.Key.
        return spaces.ToDictionary(spaceId => spaceId ?? SystemPartition.Key, spaceId => allData.ScopedUserRoles.Where(existingSur => existingSur.SpaceId == spaceId && teamIdsUserIsAMemberOfKeyedBySpace[spaceId ?? SystemPartition.Key].Contains(existingSur.TeamId)).ToList());
    }

    /// <summary>
    /// Only the space id and id of a team are projected, which is all the grouping reads.
    /// </summary>
    record TeamReference(SpaceId? SpaceId, string Id);

    /// <summary>
    /// Holds query results that are fully materialised in the constructor, so no query runs later
    /// through this object.
    /// </summary>
    class AllData
    {
        readonly Dictionary<string, HashSet<Permission>> userRoleSpacePermissions;
        readonly Dictionary<string, HashSet<Permission>> userRoleSystemPermissions;

        public AllData(IOctopusQueryExecutor queryExecutor, User userPerformingAction, ILogger logger)
        {
            // All space partitions are queried with all permissions, so teams and roles from every
            // space are returned.
            var partitionedQueryExecutor = queryExecutor.AsUserWithAllPermissions()
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

            var teamQuery = partitionedQueryExecutor.Query<TeamReadModel>().AsSingleQuery().WhereUserIsMember(userPerformingAction)
                .Select(t => new TeamReference(t.SpaceId, t.Id));

            var scopedUserRolesQuery = partitionedQueryExecutor.Query<ScopedUserRole>();

            var userRoleSpacePermissionsQuery = partitionedQueryExecutor.Query<UserRole>().AsSingleQuery()
                .Select(ur => new { ur.Id, SpacePermissions = ur.GrantedSpacePermissions.Select(p => p.Permission) });

            var userRoleSystemPermissionsQuery = partitionedQueryExecutor.Query<UserRole>().AsSingleQuery()
                .Select(ur => new { ur.Id, SystemPermissions = ur.GrantedSystemPermissions.Select(p => p.Permission) });

            if (logger.IsEnabled(LogEventLevel.Verbose))
            {
                logger.Verbose("Loading teams with {SqlQuery}", teamQuery.Debug());
                logger.Verbose("Loading scoped user roles with {SqlQuery}", scopedUserRolesQuery.Debug());
                logger.Verbose("Loading user role space permissions with {SqlQuery}", userRoleSpacePermissionsQuery.Debug());
                logger.Verbose("Loading user role system permissions with {SqlQuery}", userRoleSystemPermissionsQuery.Debug());
            }

            Teams = teamQuery.ToList();
            // Every scoped user role in all partitions is loaded, not only the user's; team
            // filtering happens in SpaceGroupedScopedUserRoles. AsNoTracking keeps these entities
            // out of EF Core's change tracker.
            ScopedUserRoles = scopedUserRolesQuery.AsNoTracking().ToList();

            // Lookup tables keyed by user role id, with each role's granted permissions collapsed
            // into a set.
            userRoleSpacePermissions = userRoleSpacePermissionsQuery.ToDictionary(r => r.Id, r => r.SpacePermissions.ToHashSet());
            userRoleSystemPermissions = userRoleSystemPermissionsQuery.ToDictionary(r => r.Id, r => r.SystemPermissions.ToHashSet());
        }

        public List<TeamReference> Teams { get; }
        public List<ScopedUserRole> ScopedUserRoles { get; }

        /// <summary>
        /// Indexes the dictionary directly, so a role id with no loaded user role throws
        /// KeyNotFoundException.
        /// </summary>
        public IReadOnlySet<Permission> GetUserRoleSpacePermissions(string userRoleId)
        {
            return userRoleSpacePermissions[userRoleId];
        }

        public IReadOnlySet<Permission> GetUserRoleSystemPermissions(string userRoleId)
        {
            return userRoleSystemPermissions[userRoleId];
        }
    }
}
