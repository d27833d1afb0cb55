/*
 * Extension helpers that upgrade scripts use to run raw SQL through either a command-creating
 * delegate or an IDbCommandExecutor. Each delegate-based helper creates and disposes its own
 * command per call, sets the text and parameters, and executes it. Table names are interpolated
 * into bracketed identifiers after any closing bracket is doubled, while values go through
 * parameters. EnsureRoleHasPermissions builds on these helpers: it reads a UserRole row's JSON,
 * adds any missing permissions and writes the row back. AllocateSingleKey asks the GetNextKeyBlock
 * procedure for one key.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;
using Polly;

namespace Octopus.Core.UpgradeScripts.Helpers
{
    public static class QueryHelper
    {
        private const string SelectRoleSql = "SELECT JSON FROM [dbo].[UserRole] WHERE Id = @Id";
        
        private static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// Lazily streams rows as object arrays. Nothing runs until the first MoveNext, and the
        /// command and reader stay open until enumeration finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<IReadOnlyList<object>> Execute(this System.Func<IDbCommand> commandFactory, string query)
        {
            using (var command = commandFactory())
            {
                command.CommandText = query;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A fresh array is created for each row, so yielded rows can be kept after
                        // the reader moves on.
                        object[] objects = new object[reader.FieldCount];
                        reader.GetValues(objects);
                        
                        yield return objects;
                    }
                }
            }
        }

        public static T ExecuteScalar<T>(this System.Func<IDbCommand> commandFactory, string query)
        {
            using (var command = commandFactory())
            {
                command.CommandText = query;
                // Direct cast: an empty result gives null, which throws for a value-type T, and
                // DBNull or a different database type also fails the cast.
                return (T)command.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(this System.Func<IDbCommand> commandFactory, string query, params IDbDataParameter[] parameters)
        {
            using (var command = commandFactory())
            {
                command.CommandText = query;
                foreach (var parameter in parameters)
                    command.Parameters.Add(parameter);

                return command.ExecuteNonQuery();
            }
        }

        public static void UpdateJson(this System.Func<IDbCommand> commandFactory, string tableName, string id, string jsonString)
        {
            using (var command = commandFactory())
            {
                // QuoteIdentifier doubles each ], so a name like a]b becomes [a]]b].
                command.CommandText = $"UPDATE [dbo].[{QuoteIdentifier(tableName)}] SET JSON=@JSON WHERE Id=@Id";
                command.AddParameter("Id", id);
                command.AddParameter("JSON", jsonString);
                command.ExecuteNonQuery();
            }
        }

        public static void UpdateJson(this IDbCommandExecutor commandExecutor, string tableName, string id, string jsonString)
        {
            commandExecutor.ExecuteNonQuery($"UPDATE [dbo].[{QuoteIdentifier(tableName)}] SET JSON=@JSON WHERE Id=@Id", new Dictionary<string, object> {{"Id", id}, {"JSON", jsonString}});
        }
        
        public static void DeleteRow(this System.Func<IDbCommand> commandFactory, string tableName, string id)
        {
            using (var command = commandFactory())
            {
                command.CommandText = $"Delete FROM [dbo].[{QuoteIdentifier(tableName)}] WHERE Id=@Id";
                command.AddParameter("Id", id);
                command.ExecuteNonQuery();
            }
        }

        public static void AddParameter(this IDbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        public static void AddParameter(this IDbCommand command, string name, int value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
        
        public static void EnsureRoleHasPermissions(this System.Func<IDbCommand> commandFactory, string roleId, params Permission[] permissions)
        {
            // Don't do anything if there are no permissions or the array is null.
            if (permissions == null || !permissions.Any()) return;

            using (var command = commandFactory())
            {
                command.CommandText = SelectRoleSql;
                command.AddParameter("Id", roleId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The role JSON is handled as a dynamic JToken, so properties other than
                        // GrantedPermissions are written back unchanged.
                        dynamic role = JsonConvert.DeserializeObject(reader.GetString(0), JsonSettings);
                        ICollection<string> grantedPemissions = JsonConvert.DeserializeObject<ICollection<string>>(role.GrantedPermissions.ToString(), JsonSettings);
                        // Permissions are compared by their enum names via ToString.
                        var missingPermissions = permissions.Where(p => !grantedPemissions.Contains(p.ToString())).ToArray();
                        
                        if (missingPermissions.Any())
                        {
                            foreach (var permission in missingPermissions)
                                grantedPemissions.Add(permission.ToString());

                            // Replaces the array token on the dynamic role so that serialization
                            // picks up the added names.
                            role.GrantedPermissions = JToken.FromObject(grantedPemissions);
                            
                            string json = JsonConvert.SerializeObject(role, JsonSettings) as string;
                            // The row is written only when something was missing, so calling this
                            // again with the same permissions changes nothing.
                            UpdateJson(commandFactory, "UserRole", roleId, json);
                        }
                    }
                }
            }
        }
        
        public static int AllocateSingleKey(this IDbCommandExecutor commandExecutor, string collectionName)
        {
            var ids = 0;
            // Requests a block of size 1, sent as the string "1", and reads the first column of
            // the first row as the allocated key.
            commandExecutor.ExecuteReader("GetNextKeyBlock",
                reader =>
                {
                    reader.Read();
                    ids = (int) reader[0];
                },
                new Dictionary<string, object>
                {
                    {"collectionName", collectionName},
                    {"blockSize", 1.ToString()}
                },
                commandType: CommandType.StoredProcedure);

            // Stays 0 only if the reader callback never ran.
            return ids;
        }

        static string QuoteIdentifier(string name)
        {
            // A null name passes through as null.
            return name?.Replace("]", "]]");
        }
    }
}
