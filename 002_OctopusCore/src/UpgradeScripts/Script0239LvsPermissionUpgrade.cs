/*
 * Runs a one-off database upgrade. It first copies the Team, User, ScopedUserRole and UserRole
 * tables into Script0239-prefixed backup tables, then hands a shared query executor to a freshly
 * built migration for each space and logs what that migration reports. The nested query executor
 * is the only path to the data. It reads rows from those tables and from Space, turning each JSON
 * column into a typed object with the upgrade serializer settings. It writes changes back through
 * parameterised UPDATE and INSERT statements. The backups are taken before the space loop, so they
 * capture the tables as they stood before any per-space migration writes through the executor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Links;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0239LvsPermissionUpgrade : DbCommandExecutorUpgradeScript
    {
        public override void Execute(IDbCommandExecutor dbCommandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Running Library Variable Set Migration");
            log.LogInformation("Creating backup of important data");
            // The backups run before the executor is created, so they hold the rows as they were
            // before any migration step for any space.
            CreateTheBackups(dbCommandExecutor);
            log.LogInformation("backup complete");

            // One executor serves every space. Its SELECT statements have no space filter, so each
            // space's migration receives the rows of whole tables.
            var queryExecutor = new LvsMigrationQueryExecutor(dbCommandExecutor);

            foreach (var space in queryExecutor.QuerySpaces())
            {
                log.LogInformation("Migrating users who have Library Variable Set View or Edit scoped per environment...");

                // A new migration object is built for each space. The space is passed to the
                // unrestricted and restricted migration collaborators, while the access loader and
                // replacement-team collaborator take no space.
                var migration = new MigrateLibraryVariableSetAccess(new UserAccessLoader(), new UnrestrictedLibraryVariableSetMigrations(space), new RestrictedLibraryVariableSetMigrations(space), new ReplacementTeamsForLibraryVariableSetMigrations());
                // The migration returns two lists: the decisions it made and the changes it
                // applied. They are logged separately below, decisions first.
                var (requiredMigrations, migrationResults) = migration.Migrate(queryExecutor, space);

                log.LogInformation("--------------------------------");
                log.LogInformation("The following decisions were made:");
                foreach (var requiredMigration in requiredMigrations)
                    log.LogInformation(requiredMigration.Message);

                log.LogInformation("--------------------------------");
                log.LogInformation("The following changes were made:");
                foreach (var migrationResult in migrationResults)
                    log.LogInformation(migrationResult.Description);
            }

            log.LogInformation("Completed Library Variable Set permission scoping migration.");
            log.LogInformation("For more information on this please [see here](" + OctoLink.Create("LibraryVariableSetAccessMigration") + ")");
            log.LogInformation("Completed Library Variable Set permission scoping migration.");
        }

        /// <summary>
        /// Each backup is a CREATE TABLE followed by an INSERT ... SELECT of the same column list,
        /// so the backup columns mirror the source columns one for one. The CREATE TABLE statements
        /// have no existence check, so none of the four Script0239 tables may already be present
        /// when this runs.
        /// </summary>
        void CreateTheBackups(IDbCommandExecutor dbCommandExecutor)
        {
            const string teamDdl =
                @"CREATE TABLE [dbo].[Script0239Team] ( [Id] [nvarchar](50) NOT NULL, [Name] [nvarchar](200) NOT NULL, [MemberUserIds] [nvarchar](max) NOT NULL, [JSON] [nvarchar](max) NOT NULL, [SpaceId] [nvarchar](50) NULL )";
            dbCommandExecutor.ExecuteNonQuery(teamDdl);

            const string teamDml = "INSERT INTO [dbo].[Script0239Team] ([Id], [Name], [MemberUserIds], [JSON], [SpaceId]) SELECT [Id], [Name], [MemberUserIds], [JSON], [SpaceId] FROM [dbo].[Team]";
            dbCommandExecutor.ExecuteNonQuery(teamDml);

            const string userDdl =
                @"CREATE TABLE [dbo].[Script0239User] ( [Id] [nvarchar](150) NOT NULL, [Username] [nvarchar](200) NOT NULL, [IsActive] [bit] NOT NULL, [IsService] [bit] NOT NULL, [IdentificationToken] [uniqueidentifier] NOT NULL, [JSON] [nvarchar](max) NOT NULL, [EmailAddress] [nvarchar](400) NULL, [ExternalId] [nvarchar](400) NULL, [ExternalIdentifiers] [nvarchar](max) NULL, [DisplayName] [nvarchar](200) NULL )";
            dbCommandExecutor.ExecuteNonQuery(userDdl);

            const string userDml =
                "INSERT INTO [dbo].[Script0239User] ([Id], [Username], [IsActive], [IsService], [IdentificationToken], [JSON], [EmailAddress], [ExternalId], [ExternalIdentifiers], [DisplayName]) SELECT [Id], [Username], [IsActive], [IsService], [IdentificationToken], [JSON], [EmailAddress], [ExternalId], [ExternalIdentifiers], [DisplayName] FROM [dbo].[User]";
            dbCommandExecutor.ExecuteNonQuery(userDml);

            const string surDdl =
                @"CREATE TABLE [dbo].[Script0239ScopedUserRole] ( [Id] [nvarchar](150) NOT NULL, [TeamId] [nvarchar](50) NOT NULL, [UserRoleId] [nvarchar](50) NOT NULL, [SpaceId] [nvarchar](50) NULL, [JSON] [nvarchar](max) NOT NULL )";
            dbCommandExecutor.ExecuteNonQuery(surDdl);

            const string surDml = "INSERT INTO [dbo].[Script0239ScopedUserRole] ([Id], [TeamId], [UserRoleId], [SpaceId], [JSON]) SELECT [Id], [TeamId], [UserRoleId], [SpaceId], [JSON] FROM [dbo].[ScopedUserRole]";
            dbCommandExecutor.ExecuteNonQuery(surDml);

            const string userRoleDdl = "CREATE TABLE [dbo].[Script0239UserRole] ( [Id] [nvarchar](150) NOT NULL, [Name] [nvarchar](200) NOT NULL, [JSON] [nvarchar](max) NOT NULL )";
            dbCommandExecutor.ExecuteNonQuery(userRoleDdl);

            const string userRoleDml = "INSERT INTO [dbo].[Script0239UserRole] ([Id], [Name], [JSON]) SELECT [Id], [Name], [JSON] FROM [dbo].[UserRole]";
            dbCommandExecutor.ExecuteNonQuery(userRoleDml);
        }

        /// <summary>
        /// Every read materialises its full result into a List before returning, so callers can
        /// loop and write through this executor without a reader still open. Every write builds its
        /// SQL and its parameter dictionary from the same nameof names, so each placeholder has a
        /// matching key.
        /// </summary>
        public class LvsMigrationQueryExecutor : ILvsMigrationQueryExecutor
        {
            readonly IDbCommandExecutor dbCommandExecutor;
            /// <summary>
            /// The same settings are used to deserialize JSON on read and to serialize it on write,
            /// so a row that is read and then updated round-trips through one configuration.
            /// </summary>
            readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

            public LvsMigrationQueryExecutor(IDbCommandExecutor dbCommandExecutor)
            {
                this.dbCommandExecutor = dbCommandExecutor;
            }

            public List<UserForLvsMigration> QueryUser()
            {
                var users = new List<UserForLvsMigration>();
                dbCommandExecutor.ExecuteReader("SELECT [Id], [Username], [JSON]  FROM [dbo].[User]",
                    reader =>
                    {
                        // The ordinals 0 to 2 follow the column order in the SELECT above, so the
                        // two must change together.
                        while (reader.Read())
                            users.Add(new UserForLvsMigration(reader.GetString(0), reader.GetString(1), JsonConvert.DeserializeObject<UserForLvsMigration.UserForLvsMigrationJson>(reader.GetString(2), jsonSettings)));
                    });

                return users;
            }

            public List<TeamForLvsMigration> QueryTeam()
            {
                var team = new List<TeamForLvsMigration>();
                dbCommandExecutor.ExecuteReader("SELECT [Id], [Name], [MemberUserIds], [JSON], [SpaceId]  FROM [dbo].[Team]",
                    reader =>
                    {
                        while (reader.Read())
                        {
                            // A NULL SpaceId column yields a null space, which UpdateTeam and
                            // InsertTeam later treat as "no space" and leave out of their SQL.
                            var spaceIdToUse = reader.IsDBNull(4) ? null : reader.GetString(4).ToSpaceId();
                            // MemberUserIds is a pipe-delimited string. For example,
                            // "|Users-1||Users-2|" splits, with empty entries removed, into
                            // Users-1 and Users-2. Whitespace-only pieces are then dropped, and a
                            // NULL column gives an empty collection.
                            var membersToUse = reader.IsDBNull(2)
                                ? new ReferenceCollection()
                                : new ReferenceCollection(reader.GetString(2).Split(new[] {"|"}, StringSplitOptions.RemoveEmptyEntries).Where(value => !string.IsNullOrWhiteSpace(value)));
                            var newTeam = new TeamForLvsMigration(reader.GetString(0), reader.GetString(1), membersToUse, JsonConvert.DeserializeObject<TeamForLvsMigration.TeamForLvsMigrationJson>(reader.GetString(3), jsonSettings), spaceIdToUse);
                            team.Add(newTeam);
                        }
                    });

                return team;
            }

            public List<ScopedUserRoleForLvsMigration> QueryScopedUserRole()
            {
                var existingData = new List<ScopedUserRoleForLvsMigration>();
                dbCommandExecutor.ExecuteReader("SELECT [Id], [TeamId], [UserRoleId], [SpaceId], [JSON]  FROM [dbo].[ScopedUserRole]",
                    reader =>
                    {
                        while (reader.Read())
                            existingData.Add(new ScopedUserRoleForLvsMigration(reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3).ToSpaceId(),
                                JsonConvert.DeserializeObject<ScopedUserRoleForLvsMigration.ScopedUserRoleJson>(reader.GetString(4), jsonSettings)));
                    });

                return existingData;
            }

            public List<UserRoleForLvsMigration> QueryUserRole()
            {
                var userRoles = new List<UserRoleForLvsMigration>();
                dbCommandExecutor.ExecuteReader("SELECT [Id], [Name], [JSON]  FROM [dbo].[UserRole]",
                    reader =>
                    {
                        while (reader.Read())
                            userRoles.Add(new UserRoleForLvsMigration(reader.GetString(0), reader.GetString(1), JsonConvert.DeserializeObject<UserRoleForLvsMigration.UserRoleForLvsMigrationJson>(reader.GetString(2), jsonSettings)));
                    });

                return userRoles;
            }

            public IEnumerable<SpaceForLvsMigration> QuerySpaces()
            {
                var spaces = new List<SpaceForLvsMigration>();
                dbCommandExecutor.ExecuteReader("SELECT [Id], [Name]  FROM [dbo].[Space]", reader =>
                {
                    while (reader.Read())
                        spaces.Add(new SpaceForLvsMigration(reader.GetString(0).ToSpaceId(), reader.GetString(1)));
                });

                return spaces;
            }

            public void UpdateSur(ScopedUserRoleForLvsMigration sur)
            {
                // ColumnAssignment turns each property name into "[Name]=@Name", giving for
                // example "[TeamId]=@TeamId, [UserRoleId]=@UserRoleId, ...". All four columns are
                // always written, and SpaceId is dereferenced, so the scoped user role passed in
                // must have a space.
                var query = "UPDATE [dbo].[ScopedUserRole] SET " + ColumnAssignment(nameof(sur.TeamId)) + ", " + ColumnAssignment(nameof(sur.UserRoleId)) + ", " + ColumnAssignment(nameof(sur.SpaceId)) + ", " + ColumnAssignment(nameof(sur.JSON)) + " WHERE Id=@Id";

                var parameters = new Dictionary<string, object>
                {
                    {nameof(sur.TeamId), sur.TeamId},
                    {nameof(sur.UserRoleId), sur.UserRoleId},
                    {nameof(sur.SpaceId), sur.SpaceId.Value},
                    {nameof(sur.JSON), JsonConvert.SerializeObject(sur.JSON, jsonSettings)},
                    {nameof(sur.Id), sur.Id}
                };

                dbCommandExecutor.ExecuteNonQuery(query, parameters);
            }

            public void UpdateTeam(TeamForLvsMigration team)
            {
                // When the team has no space, SpaceId is left out of both the SET clause and the
                // parameters. The row's existing SpaceId is therefore kept rather than overwritten
                // with NULL.
                var hasSpace = team.SpaceId != null;
                var parameters = BuildTeamParameters(team, hasSpace);
                var query = $"UPDATE [dbo].[{"Team"}] SET " + ColumnAssignment(nameof(team.Name)) + ", " + (hasSpace ? ColumnAssignment(nameof(team.SpaceId)) + ", " : "") + ColumnAssignment(nameof(team.MemberUserIds)) + ", " + ColumnAssignment(nameof(team.JSON)) + " WHERE Id=@Id";
                dbCommandExecutor.ExecuteNonQuery(query, parameters);
            }

            Dictionary<string, object> BuildTeamParameters(TeamForLvsMigration team, bool hasSpace)
            {
                // Duplicate members are removed and the rest are wrapped in pipes. For example,
                // Users-1, Users-2, Users-1 becomes "|Users-1|Users-2|", and no members becomes
                // "". QueryTeam parses both forms back into the same collection.
                var distinctMembers = team.MemberUserIds.Distinct().ToList();
                var memberString = distinctMembers.Any()
                    ? "|" + string.Join("|", distinctMembers) + "|"
                    : "";

                var parameters = new Dictionary<string, object>
                {
                    {nameof(team.Name), team.Name},
                    {nameof(team.MemberUserIds), memberString},
                    {nameof(team.JSON), JsonConvert.SerializeObject(team.JSON, jsonSettings)},
                    {nameof(team.Id), team.Id}
                };

                // The SpaceId parameter is added only when hasSpace is true. The caller's SQL must
                // make the same choice, because it names @SpaceId only in that case.
                if (hasSpace)
                    parameters.Add(nameof(team.SpaceId), team.SpaceId!.Value);

                return parameters;
            }

            /// <summary>
            /// The column name and the parameter name are kept identical, so the nameof keys in the
            /// parameter dictionaries bind to these placeholders.
            /// </summary>
            string ColumnAssignment(string column)
            {
                return $"[{column}]=@{column}";
            }

            /// <summary>
            /// Each role gets its own allocated key, written onto the object before the insert. For
            /// example, key 42 becomes "UserRoles-42". The caller's objects therefore carry their
            /// new ids afterwards.
            /// </summary>
            public void InsertUserRoles(IEnumerable<UserRoleForLvsMigration> userRoles)
            {
                foreach (var userRole in userRoles)
                {
                    var id = dbCommandExecutor.AllocateSingleKey("UserRole");
                    userRole.Id = $"UserRoles-{id}";
                    InsertUserRole(userRole);
                }
            }

            /// <summary>
            /// This method inserts whatever Id the object already holds. When it is called directly
            /// rather than through InsertUserRoles, the caller must set that Id first.
            /// </summary>
            public void InsertUserRole(UserRoleForLvsMigration userRole)
            {
                var query = $"INSERT INTO [dbo].[{"UserRole"}] ([{nameof(userRole.Id)}], [{nameof(userRole.Name)}], [{nameof(userRole.JSON)}]) VALUES(@{nameof(userRole.Id)}, @{nameof(userRole.Name)}, @{nameof(userRole.JSON)})";

                var parameters = new Dictionary<string, object>
                {
                    {nameof(userRole.Id), userRole.Id},
                    {nameof(userRole.Name), userRole.Name},
                    {nameof(userRole.JSON), JsonConvert.SerializeObject(userRole.JSON, jsonSettings)}
                };

                dbCommandExecutor.ExecuteNonQuery(query, parameters);
            }

            public void InsertTeam(TeamForLvsMigration team)
            {
                var hasSpace = team.SpaceId != null;
                // The new id is assigned before BuildTeamParameters runs, because that method
                // reads team.Id. The caller can then use the updated object, for example as a
                // TeamId on new scoped user roles.
                var id = dbCommandExecutor.AllocateSingleKey("Team");
                team.Id = $"Teams-{id}";
                // With no space, the SpaceId column and its placeholder are both left out of the
                // insert, in step with BuildTeamParameters omitting the parameter.
                var query = $"INSERT INTO [dbo].[{"Team"}] ([{nameof(team.Id)}], [{nameof(team.Name)}],  [{nameof(team.MemberUserIds)}], " +
                            (hasSpace ? $" [{nameof(team.SpaceId)}], " : "") +
                            $" [{nameof(team.JSON)}]) VALUES(@{nameof(team.Id)}, @{nameof(team.Name)}, @{nameof(team.MemberUserIds)}, " +
                            (hasSpace ? $"@{nameof(team.SpaceId)}, " : "") +
                            $" @{nameof(team.JSON)})";

                var parameters = BuildTeamParameters(team, hasSpace);

                dbCommandExecutor.ExecuteNonQuery(query, parameters);
            }

            public void InsertScopedUserRole(ScopedUserRoleForLvsMigration sur)
            {
                // The key is allocated and formatted the same way as for roles and teams, for
                // example "ScopedUserRoles-7", and it is stored on the passed object.
                var id = dbCommandExecutor.AllocateSingleKey("ScopedUserRole");
                sur.Id = $"ScopedUserRoles-{id}";
                var query = $"INSERT INTO [dbo].[{"ScopedUserRole"}] ([{nameof(sur.Id)}], [{nameof(sur.TeamId)}], [{nameof(sur.SpaceId)}], [{nameof(sur.UserRoleId)}], [{nameof(sur.JSON)}]) VALUES(@{nameof(sur.Id)}, @{nameof(sur.TeamId)}, @{nameof(sur.SpaceId)}, @{nameof(sur.UserRoleId)}, @{nameof(sur.JSON)})";

                var parameters = new Dictionary<string, object>
                {
                    {nameof(sur.Id), sur.Id},
                    {nameof(sur.TeamId), sur.TeamId},
                    {nameof(sur.UserRoleId), sur.UserRoleId},
                    {nameof(sur.JSON), JsonConvert.SerializeObject(sur.JSON, jsonSettings)}
                };

                // Unlike UpdateSur, this method accepts a missing space and writes DBNull.Value,
                // so the column is stored as SQL NULL.
                if (sur.SpaceId == null)
                    parameters.Add(nameof(sur.SpaceId), DBNull.Value);
                else
                    parameters.Add(nameof(sur.SpaceId), sur.SpaceId.Value);
                
                dbCommandExecutor.ExecuteNonQuery(query, parameters);
            }
        }
    }
}
