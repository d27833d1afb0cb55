/*
 * Rewrites each Team's JSON, turning a flat list of user role ids into scoped user roles that
 * carry the team's project, project group, environment and tenant scopes. Before any change, it
 * creates a backup table named after the script and copies every Team row into it. All teams are
 * then loaded into memory and converted by MigrateTeam, and the new JSON is written back one team
 * at a time through UpdateJson. The scope values come from pipe-delimited columns, while external
 * security groups pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts;

public class Script0162MigrateTeamsToNewStructure : DbCommandUpgradeScript
{
    readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Migrating all teams to new structure, backing up table first");
        // CREATE TABLE fails if the table already exists, so this step cannot run twice against
        // the same database. The copy must happen before the loop so the original JSON is
        // preserved.
        CreateSaveUsIfWeMissedSomethingTable(commandFactory);
        var rowsCopied = CopyToSafeNetTable(commandFactory);
        log.LogInformation($"{rowsCopied} entries backed up. Migration starting...");

        // ToList reads every team before any update runs. This closes the reader first and gives
        // the count used in the final log message.
        var teams = GetTeamsInPreviousStructure(commandFactory).ToList();
        foreach (var team in teams)
        {
            UpdateTeam(team.Id, MigrateTeam(team), commandFactory);
            log.LogInformation($"Migrated team, name: {team.Name} id: {team.Id} to new structure.");
        }
        log.LogInformation($"Finished migrating {teams.Count} teams.");
    }

    IEnumerable<OldTeam> GetTeamsInPreviousStructure(Func<IDbCommand> dbCommandFactory)
    {
        var teams = new List<OldTeam>();
        var command = dbCommandFactory.Invoke();
        command.CommandText = "SELECT [Id], [Name], [JSON], [ProjectIds], [EnvironmentIds], [TenantIds], [ProjectGroupIds] FROM [dbo].[Team]";
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                // ProjectIds and EnvironmentIds are read without a NULL check. TenantIds and
                // ProjectGroupIds map DB NULL to null, which ToReferenceCollection turns into an
                // empty collection.
                teams.Add(CreateOldTeam(
                    reader.GetString(0),
                    reader.GetString(1),
                    JsonConvert.DeserializeObject<OldStyleJson>(reader.GetString(2), jsonSettings)!,
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6)
                ));
            }
        return teams;
    }

    /// <summary>
    /// Produces one scoped role per entry in UserRoleIds, and every role receives the same four
    /// scope collections taken from the team. For UserRoleIds ["r1","r2"] with ProjectIds {P1}, the
    /// result is two roles, each scoped to P1. SpaceId is left null.
    /// </summary>
    public static NewStyleJson MigrateTeam(OldTeam team)
    {
        // A team whose JSON column deserialised to null stops the whole migration with this
        // exception.
        if (team.JSON is null)
            throw new Exception("Team data in format that cannot be handled. Please contact support@vendor.example");

        return new NewStyleJson
        {
            ExternalSecurityGroups = team.JSON.ExternalSecurityGroups,
            ScopedUserRoles = team.JSON.UserRoleIds.Select(role => new NewScopedUserRole(
                null, // hack - this is an upgrade script!
                role,
                team.ProjectIds,
                team.ProjectGroupIds,
                team.EnvironmentIds,
                team.TenantIds)).ToList()
        };
    }

    void UpdateTeam(string teamId, NewStyleJson json, Func<IDbCommand> commandFactory)
    {
        // Overwrites the Team row's JSON, serialised with the same settings used to read it.
        QueryHelperExtensionMethods.UpdateJson(commandFactory, "Team", teamId, JsonConvert.SerializeObject(json, jsonSettings));
    }

    public static OldTeam CreateOldTeam(string id,
        string name,
        OldStyleJson? json,
        string projectIds,
        string environmentIds,
        string? tenantIds,
        string? projectGroupIds)
    {
        return new OldTeam
        {
            Id = id,
            Name = name,
            JSON = json,
            ProjectIds = ToReferenceCollection(projectIds),
            EnvironmentIds = ToReferenceCollection(environmentIds),
            TenantIds = ToReferenceCollection(tenantIds),
            ProjectGroupIds = ToReferenceCollection(projectGroupIds)
        };
    }

    /// <summary>
    /// Null, empty or whitespace input gives an empty collection. "Projects-1||Projects-2" gives
    /// two items, because blank segments are skipped.
    /// </summary>
    static ReferenceCollection ToReferenceCollection(string? input)
    {
        if (!string.IsNullOrWhiteSpace(input))
            return new ReferenceCollection(input.Split('|').Where(x => !string.IsNullOrWhiteSpace(x)));
        return new ReferenceCollection();
    }

    /// <summary>
    /// The backup mirrors the Team columns the copy needs, including MemberUserIds and TenantTags,
    /// which the migration itself never reads. The NULL rules match what the copy inserts.
    /// </summary>
    void CreateSaveUsIfWeMissedSomethingTable(Func<IDbCommand> commandFactory)
    {
        using (var command = commandFactory())
        {
            command.CommandText =
                "CREATE TABLE [dbo].[Script0162MigrateTeamsToNewStructure] ( [Id] [nvarchar](50) NOT NULL, [Name] [nvarchar](200) NOT NULL, " +
                "[MemberUserIds] [nvarchar](max) NOT NULL, [ProjectIds] [nvarchar](max) NOT NULL, [EnvironmentIds] [nvarchar](max) NOT NULL, " +
                "[JSON] [nvarchar](max) NOT NULL, [TenantIds] [nvarchar](max) NULL, [TenantTags] [nvarchar](max) NULL, [ProjectGroupIds] [nvarchar](max) NULL " +
                ")";

            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// ExecuteNonQuery returns the number of rows inserted, which is reported as the number of
    /// teams backed up.
    /// </summary>
    static int CopyToSafeNetTable(Func<IDbCommand> commandFactory)
    {
        using (var command = commandFactory())
        {
            command.CommandText =
                " INSERT INTO [dbo].[Script0162MigrateTeamsToNewStructure] " +
                "        ([Id], [Name], [MemberUserIds], [ProjectIds], [EnvironmentIds], [JSON], [TenantIds], [TenantTags], [ProjectGroupIds] ) " +
                " SELECT " +
                "[Id], [Name], [MemberUserIds], [ProjectIds], [EnvironmentIds], [JSON], [TenantIds], [TenantTags], [ProjectGroupIds] " +
                " FROM [dbo].[Team] ";

            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// ProjectGroupIds is declared nullable, but CreateOldTeam always sets it to a collection,
    /// which may be empty.
    /// </summary>
    public class OldTeam
    {
        public string Id { get; set; } = null!;
        public string Name { get; set; } = null!;
        public ReferenceCollection ProjectIds { get; set; } = null!;
        public ReferenceCollection? ProjectGroupIds { get; set; } = null;

        public ReferenceCollection EnvironmentIds { get; set; } = null!;
        public ReferenceCollection TenantIds { get; set; } = null!;
        public OldStyleJson? JSON { get; set; }
    }

    public class OldStyleJson
    {
        public List<NamedReferenceItem>? ExternalSecurityGroups { get; set; }
        public List<string> UserRoleIds { get; set; } = null!;
    }

    public class NewStyleJson
    {
        public List<NamedReferenceItem>? ExternalSecurityGroups { get; set; }
        public List<NewScopedUserRole> ScopedUserRoles { get; set; } = null!;
    }

    /// <summary>
    /// The parameterless constructor leaves every scope collection empty rather than null.
    /// </summary>
    public class NewScopedUserRole
    {
        public NewScopedUserRole()
        {
            ProjectIds = new ReferenceCollection();
            EnvironmentIds = new ReferenceCollection();
            TenantIds = new ReferenceCollection();
            ProjectGroupIds = new ReferenceCollection();
        }

        public NewScopedUserRole(SpaceId? spaceId,
            string userRoleId,
            ReferenceCollection? projectIds,
            ReferenceCollection? projectGroupIds,
            ReferenceCollection? environmentIds,
            ReferenceCollection? tenantIds)
        {
            SpaceId = spaceId;
            UserRoleId = userRoleId;
            // Null scopes become empty collections, so the serialised role always has all four
            // lists.
            ProjectIds = projectIds ?? new ReferenceCollection();
            EnvironmentIds = environmentIds ?? new ReferenceCollection();
            TenantIds = tenantIds ?? new ReferenceCollection();
            ProjectGroupIds = projectGroupIds ?? new ReferenceCollection();
        }

        public string Id { get; protected set; } = null!;
        /// <summary>
        /// Name simply mirrors Id.
        /// </summary>
        public string? Name => Id;
        public string UserRoleId { get; set; } = null!;
        public string TeamId { get; set; } = null!;
        public SpaceId? SpaceId { get; set; }
        /// <summary>
        /// Replace makes Json.NET assign a freshly read collection instead of adding items into one
        /// already set by a constructor.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ReferenceCollection ProjectIds { get; private set; } = null!;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ReferenceCollection EnvironmentIds { get; private set; } = null!;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ReferenceCollection TenantIds { get; private set; } = null!;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public ReferenceCollection ProjectGroupIds { get; private set; } = null!;
    }
}
