/*
 * ADO.NET helpers for upgrade scripts, written as extensions on a command factory or on
 * IDbCommandExecutor. They run raw queries, scalars and non-queries, update the JSON column or
 * delete a row by Id, add parameters, grant permissions inside a role's stored JSON, and allocate
 * a key through a stored procedure. Each factory-based helper creates its own command from the
 * factory and disposes it when done.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Resources;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts.Helpers
{
    public static class QueryHelperExtensionMethods
    {
        private const string SelectRoleSql = "SELECT JSON FROM [dbo].[UserRole] WHERE Id = @Id";

        private static readonly JsonSerializerSettings JsonSettings =
            JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// This is an iterator. The command is created only when enumeration starts, and the
        /// command and reader stay open until enumeration finishes or the enumerator is disposed.
        /// Each row is a fresh array of column values, so callers may keep it.
        /// </summary>
        public static IEnumerable<IReadOnlyList<object?>> Execute(this Func<IDbCommand> commandFactory, string query)
        {
            using (var command = commandFactory())
            {
                command.CommandText = query;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var array = new object?[reader.FieldCount];
                        reader.GetValues(array);
                        yield return array;
                    }
                }
            }
        }

        /// <summary>
        /// The first column of the first row is cast to T. When the query returns no rows,
        /// ExecuteScalar gives null.
        /// </summary>
        public static T? ExecuteScalar<T>(this Func<IDbCommand> commandFactory, string query)
        {
            using (var command = commandFactory())
            {
                command.CommandText = query;
                return (T?) command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Parameters are attached in the order given. The return value is the row count that the
        /// provider reports.
        /// </summary>
        public static int ExecuteNonQuery(this Func<IDbCommand> commandFactory, string query, params IDbDataParameter[] parameters)
        {
            int result;
            using (var command = commandFactory())
            {
                command.CommandText = query;
                foreach (var parameter in parameters)
                {
                    command.Parameters.Add(parameter);
                }
                result = command.ExecuteNonQuery();
            }
            return result;
        }

        public static void UpdateJson(this Func<IDbCommand> commandFactory, string tableName, string id, string jsonString)
        {
            using var command = commandFactory();
            // The table name is spliced into the SQL with any ']' doubled so it stays inside the
            // bracket quoting; "a]b" becomes [a]]b]. Id and JSON go in as parameters.
            command.CommandText = $"UPDATE [dbo].[{tableName?.Replace("]", "]]")}] SET JSON=@JSON WHERE Id=@Id";
            command.AddParameter("Id", id);
            command.AddParameter("JSON", jsonString);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Issues the same UPDATE as the factory overload, but through the executor with a
        /// parameter dictionary.
        /// </summary>
        public static void UpdateJson(this IDbCommandExecutor commandExecutor, string tableName, string id, string jsonString)
        {
            commandExecutor.ExecuteNonQuery($"UPDATE [dbo].[{tableName?.Replace("]", "]]")}] SET JSON=@JSON WHERE Id=@Id", new Dictionary<string, object?> {{"Id", id}, {"JSON", jsonString}});
        }

        public static void DeleteRow(this Func<IDbCommand> commandFactory, string tableName, string id)
        {
            using var command = commandFactory();
            // Quotes the table name the same way as UpdateJson and binds the Id as a parameter.
            command.CommandText = $"Delete FROM [dbo].[{tableName?.Replace("]", "]]")}] WHERE Id=@Id";
            command.AddParameter("Id", id);
            command.ExecuteNonQuery();

        }

        public static void AddParameter(this IDbCommand command, string name, string? value)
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

        /// <summary>
        /// Adds the listed permissions to the role's GrantedPermissions array in its stored JSON. A
        /// null or empty list returns before any database call.
        /// </summary>
        public static void EnsureRoleHasPermissions(this Func<IDbCommand> commandFactory, string roleId, params Permission[] permissions)
        {
            if (permissions == null || !permissions.Any())
                return;

            using (var command = commandFactory())
            {
                command.CommandText = SelectRoleSql;
                command.AddParameter("Id", roleId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var jsonString = reader.GetString(0);
                        var jObject = JsonConvert.DeserializeObject(jsonString, JsonSettings);
                        // The role JSON is read as an untyped object so the other properties
                        // survive the round trip. Only GrantedPermissions is pulled out as a
                        // string collection.
                        ICollection<string> grantedPemissions = JsonConvert.DeserializeObject<ICollection<string>>(((dynamic) jObject).GrantedPermissions.ToString(), JsonSettings);

                        // Comparison uses the enum's name. If the role holds ["A"] and A and B are
                        // requested, only B is added.
                        var permissionsToBeAdded = permissions.Where(p => !grantedPemissions.Contains(p.ToString())).ToArray();

                        // The row is written back only when something was added, so a role that
                        // already has every permission is left untouched.
                        if (permissionsToBeAdded.Any())
                        {
                            foreach (var permission in permissionsToBeAdded)
                            {
                                grantedPemissions.Add(permission.ToString());
                            }

                            ((dynamic) jObject).GrantedPermissions = JToken.FromObject(grantedPemissions);

                            var updatedjsonString = JsonConvert.SerializeObject(jObject, JsonSettings);

                            // The write goes through a new command from the same factory, while
                            // this reader is still open.
                            UpdateJson(commandFactory, "UserRole", roleId, updatedjsonString);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the GetNextKeyBlock stored procedure for a block of size 1 and returns the int in
        /// the first column of the first row as the allocated key.
        /// </summary>
        public static int AllocateSingleKey(this IDbCommandExecutor commandExecutor, string collectionName)
        {
            var result = 0;

            commandExecutor.ExecuteReader("GetNextKeyBlock",
                                          reader =>
                                          {
                                              reader.Read();

                                              result = (int) reader[0];
                                          },
                                          new Dictionary<string, object?> {{"collectionName", collectionName},
                                                                           {"blockSize", "1"}
                                                                          },
                                          CommandType.StoredProcedure);
            return result;
        }
    }
}
