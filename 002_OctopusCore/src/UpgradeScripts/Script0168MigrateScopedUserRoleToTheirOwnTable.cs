/*
 * Moves each team's scoped user roles out of the team's JSON column and into rows of their own
 * ScopedUserRole table. Execute reads every Team row into the intermediate Middway shapes. For
 * each team it first rewrites the team JSON so that only the external security groups remain. It
 * then inserts one ScopedUserRole row per role the team held, using the in-memory copy, so the
 * rewrite does not lose them. Row ids are either fixed ids for the two built-in teams' system
 * roles or allocated keys with a "ScopedUserRoles-" prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using DbUpLog = DbUp.Engine.Output.IUpgradeLog;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0168MigrateScopedUserRoleToTheirOwnTable : DbCommandExecutorUpgradeScript
    {
        /// <summary>
        /// Ids of the two built-in teams, and the fixed row ids their system role rows receive;
        /// Execute pairs them in customSystemTeams.
        /// </summary>
        public static readonly string OctopusAdministratorsTeamId = "teams-administrators";
        public static readonly string OctopusManagersTeamId = "teams-managers";
        public static readonly string OctopusAdministratorsSystem = "scopeduserroles-administrators-system";
        public static readonly string OctopusManagersSystem = "scopeduserroles-managers-system";

        /// <summary>
        /// The same settings are used to read the old team JSON and to write the new team and role
        /// JSON.
        /// </summary>
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        public override void Execute(IDbCommandExecutor commandExecutor, DbUpLog log)
        {
            log.LogInformation("Migrating all team ScopedUserRole to new structure");
            // Fetched once and reused as the SpaceId of every role row that does not belong to a
            // built-in team.
            var defaultSpaceId = commandExecutor.GetDefaultSpaceId();
            // Materialized so the final log line can report the team count.
            var middwayTeams = GetTeamsInPreviousStructure(commandExecutor).ToList();
            // Each entry holds the built-in team id, the fixed row id to use, and the user role id
            // that earns that fixed id.
            var customSystemTeams = new List<(string TeamId, string UserRole, string SystemUserRoleId)>
            {
                (OctopusAdministratorsTeamId, OctopusAdministratorsSystem, "userroles-systemadministrator"),
                (OctopusManagersTeamId, OctopusManagersSystem, "userroles-systemmanager")
            };
            foreach (var team in middwayTeams)
            {
                // MigrateTeam keeps only the external security groups, so after this update the
                // team JSON no longer holds the roles inserted below.
                var teamUpdated = MigrateTeam(team);
                UpdateTeam(team.Id, teamUpdated, commandExecutor);
                // Reset for every team, so each built-in team can use its fixed id once.
                var fixedIdUsed = false;
                // Roles come from the team object read earlier, not from the database, so the
                // update just above does not affect them.
                foreach (var scopedUserRolesUpdated in MigrateTeamScopedUserRoles(team).ToList())
                {
                    // Built-in administrators and managers teams get no space, and their system
                    // administrator or system manager role gets a fixed role id; every other role is
                    // given an allocated id, and every other team's roles are placed in the default
                    // space.
                    var spaceId = customSystemTeams.Any(x => x.TeamId == team.Id) ? null : defaultSpaceId;
                    // Because && short-circuits, Single runs only when spaceId is null, which
                    // happens only for a built-in team, and that team has exactly one entry.
                    // Example: an administrators team with roles systemadministrator and another
                    // one gets the row id "scopeduserroles-administrators-system" for the first
                    // role and an allocated id for the second.
                    if (spaceId is null && !fixedIdUsed && scopedUserRolesUpdated.UserRoleId == customSystemTeams.Single(x => x.TeamId == team.Id).SystemUserRoleId)
                    {
                        var customSystem = customSystemTeams.Single(x => x.TeamId == team.Id);
                        // The fixed id is used only once per team; any further role of a built-in
                        // team gets an allocated id.
                        fixedIdUsed = true;
                        // This overload takes an explicit id, so the fixed system row id is used
                        // instead of an allocated key.
                        CreateScopedUserRoles(customSystem.UserRole, team.Id, spaceId, scopedUserRolesUpdated, commandExecutor);
                    }
                    else
                    {
                        // This overload allocates the row id itself.
                        CreateScopedUserRoles(team.Id, spaceId, scopedUserRolesUpdated, commandExecutor);
                    }
                }

                log.LogInformation($"Migrated team ScopedUserRole, name: {team.Name} id: {team.Id} to new structure.");
            }

            log.LogInformation($"Finished migrating {middwayTeams.Count} teams.");
        }

        /// <summary>
        /// Gathers every Team row inside the reader callback and returns the list only after
        /// reading has finished.
        /// </summary>
        IEnumerable<MiddwayTeam> GetTeamsInPreviousStructure(IDbCommandExecutor commandExecutor)
        {
            var existingTeams = new List<MiddwayTeam>();
            commandExecutor.ExecuteReader(
                "SELECT [Id], [Name], [JSON]  FROM [dbo].[Team]",
                reader => {
                    while (reader.Read())
                    {
                        existingTeams.Add(CreateMiddwayTeam(reader.GetString(0), reader.GetString(1), JsonConvert.DeserializeObject<MiddwayJson>(reader.GetString(2), jsonSettings)));
                    }
                });

            return existingTeams;
        }

        /// <summary>
        /// Drops ScopedUserRoles from the team JSON because those roles now live in their own
        /// table.
        /// </summary>
        public static NewTeamJson MigrateTeam(MiddwayTeam team)
        {
            return new NewTeamJson
            {
                ExternalSecurityGroups = team.JSON.ExternalSecurityGroups
            };
        }

        /// <summary>
        /// The null check runs as soon as the method is called, since it is not an iterator; the
        /// Select projection itself runs only when enumerated.
        /// </summary>
        public static IEnumerable<NewScopedUserRoleJson> MigrateTeamScopedUserRoles(MiddwayTeam team)
        {
            if (team.JSON is null)
                throw new Exception("Team data in format that cannot be handled. Please contact support@vendor.example");

            return team.JSON.ScopedUserRoles.Select(sur =>
            {
                // The old role Id becomes the Name in the new JSON; the row id is chosen
                // separately by the caller.
                var newScopedUserRole = new NewScopedUserRoleJson(sur.Id)
                {
                    UserRoleId = sur.UserRoleId,
                    ProjectIds = sur.ProjectIds,
                    EnvironmentIds = sur.EnvironmentIds,
                    TenantIds = sur.TenantIds,
                    ProjectGroupIds = sur.ProjectGroupIds
                };
                return newScopedUserRole;
            });
        }

        /// <summary>
        /// Replaces the JSON column of the Team row with the given id.
        /// </summary>
        void UpdateTeam(string teamId, NewTeamJson json, IDbCommandExecutor commandExecutor)
        {
            commandExecutor.UpdateJson("Team", teamId, JsonConvert.SerializeObject(json, jsonSettings));
        }

        /// <summary>
        /// The key comes from the "ScopedUserRole" allocator; for example, key 7 gives the id
        /// "ScopedUserRoles-7".
        /// </summary>
        void CreateScopedUserRoles(string teamId, SpaceId spaceId, NewScopedUserRoleJson json, IDbCommandExecutor commandExecutor)
        {
            var uniqueIdentifier = commandExecutor.AllocateSingleKey("ScopedUserRole");
            var idGenerated = $"ScopedUserRoles-{uniqueIdentifier}";
            CreateScopedUserRoles(idGenerated, teamId, spaceId, json, commandExecutor);
        }

        /// <summary>
        /// Picks one of two insert statements. When spaceId is null the SpaceId column is left out
        /// of the statement entirely. UserRoleId gets its own column, and JsonIgnore keeps it out
        /// of the serialized JSON.
        /// </summary>
        public void CreateScopedUserRoles(string id, string teamId, SpaceId spaceId, NewScopedUserRoleJson json, IDbCommandExecutor commandExecutor)
        {
            var insertStatement = spaceId != null ?
                "INSERT INTO [dbo].[ScopedUserRole] ([Id], [TeamId], [SpaceId], [UserRoleId], [JSON]) VALUES(@Id, @TeamId, @SpaceId, @UserRoleId, @JSON)"
                : "INSERT INTO [dbo].[ScopedUserRole] ([Id], [TeamId], [UserRoleId], [JSON]) VALUES(@Id, @TeamId, @UserRoleId, @JSON)";
            var parameters = new Dictionary<string, object>
            {
                { "Id", id },
                { "TeamId", teamId },
                { "UserRoleId", json.UserRoleId },
                { "JSON", JsonConvert.SerializeObject(json, jsonSettings) }
            };
            if (spaceId is not null)
            {
                // Added only when the statement references @SpaceId; the tiny type is unwrapped to
                // its Value.
                parameters.Add("SpaceId", spaceId.Value);
            }

            commandExecutor.ExecuteNonQuery(
                insertStatement,
                parameters);
        }

        public static MiddwayTeam CreateMiddwayTeam(string id, string name, MiddwayJson json)
        {
            return new MiddwayTeam
            {
                Id = id,
                Name = name,
                JSON = json
            };
        }

        /// <summary>
        /// One Team row as read: its Id and Name columns plus the deserialized JSON column.
        /// </summary>
        public class MiddwayTeam
        {
            public string? Id { get; set; }
            public string? Name { get; set; }
            public MiddwayJson? JSON { get; set; }
        }

        /// <summary>
        /// Shape of each role inside the old team JSON, used only for deserializing it.
        /// </summary>
        public class MidwayScopedUserRole
        {
            public string Id { get; protected set; } = default!;
            public string Name => Id; // Name no longer used, use Id instead
            public string UserRoleId { get; set; }
            public required string TeamId { get; set; }
            public SpaceId? SpaceId { get; protected set; }

            /// <summary>
            /// Replace makes Json.NET assign a newly created collection rather than add into one
            /// the property already holds.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ReferenceCollection<ProjectId> ProjectIds { get; protected set; }

            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; protected set; }

            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ReferenceCollection<TenantId> TenantIds { get; protected set; }

            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
            public ReferenceCollection ProjectGroupIds { get; protected set; }
            public byte[] DataVersion { get; protected set; }
        }

        /// <summary>
        /// The old team JSON, which held both the security groups and the roles.
        /// </summary>
        public class MiddwayJson
        {
            public List<NamedReferenceItem>? ExternalSecurityGroups { get; set; }
            public List<MidwayScopedUserRole>? ScopedUserRoles { get; set; }
        }

        /// <summary>
        /// JSON written for each ScopedUserRole row. The constructor starts every collection empty,
        /// although MigrateTeamScopedUserRoles overwrites them with the old values.
        /// </summary>
        public class NewScopedUserRoleJson
        {
            public NewScopedUserRoleJson(string name)
            {
                Name = name;
                ProjectIds = new ReferenceCollection<ProjectId>();
                EnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
                TenantIds = new ReferenceCollection<TenantId>();
                ProjectGroupIds = new ReferenceCollection();
            }

            public string Name { get; }

            [JsonIgnore]
            public string UserRoleId { get; set; }

            public ReferenceCollection<ProjectId> ProjectIds { get; set; }

            public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; }

            public ReferenceCollection<TenantId> TenantIds { get; set; }

            public ReferenceCollection ProjectGroupIds { get; set; }
        }

        /// <summary>
        /// The team JSON after migration, carrying only the security groups.
        /// </summary>
        public class NewTeamJson
        {
            public List<NamedReferenceItem>? ExternalSecurityGroups { get; set; }
        }
    }
}
