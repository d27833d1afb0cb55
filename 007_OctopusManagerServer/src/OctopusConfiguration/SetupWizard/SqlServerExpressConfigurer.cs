/*
 * Wraps one SQL Server connection choice for the setup wizard. The server, database and
 * authentication properties feed BuildConnectionString. Every check opens a fresh connection,
 * either to master for server-level questions or to the chosen database, and disposes it when
 * done. Values go in as parameters, while the node table name is a constant placed into the SQL
 * text. The presence of that node table is what separates a database already set up from an empty
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Octopus.Core.Model.Configuration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// The SQL Server (Express or full) the setup wizard connects to: builds the connection string
    /// from the user's choices and runs the discovery and checks against that server.
    /// </summary>
    public class SqlServerExpressConfigurer : ISqlServerConfigurer
    {
        public const string LocalSystemAccountName = @"NT AUTHORITY\SYSTEM";
        /// <summary>
        /// Its presence marks a set-up database, and its rows name the registered nodes.
        /// </summary>
        const string NodeTable = "CalvaDorNode";
        readonly IMasterKeyChecker masterKeyChecker;

        public SqlServerExpressConfigurer(IMasterKeyChecker masterKeyChecker)
        {
            this.masterKeyChecker = masterKeyChecker;
        }

        public bool IsIntegratedAuthentication { get; set; } = true;
        public string Login { get; set; }
        public string Password { get; set; }
        public string ServerName { get; set; } = @"(local)\SQLEXPRESS";
        public string Database { get; set; } = "CalvaDor";

        /// <summary>
        /// A new provider is built on each read, so it always reflects the current property values.
        /// </summary>
        public ISqlConnectionStringProvider ConnectionStringProvider => new SqlConnectionStringProvider(BuildConnectionString(Database));

        string BuildConnectionString(string database)
        {
            // A null database becomes an empty catalog, which connects to the login's default
            // database.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ServerName,
                InitialCatalog = database ?? string.Empty,
                IntegratedSecurity = IsIntegratedAuthentication,
                TrustServerCertificate = true
            };
            // Login and password are set only for SQL authentication, and null values become empty
            // strings.
            if (!IsIntegratedAuthentication)
            {
                builder.UserID = Login ?? string.Empty;
                builder.Password = Password ?? string.Empty;
            }
            return builder.ConnectionString;
        }

        SqlConnection OpenMaster()
        {
            var connection = new SqlConnection(BuildConnectionString("master"));
            connection.Open();
            return connection;
        }

        SqlConnection OpenDatabase()
        {
            var connection = new SqlConnection(BuildConnectionString(Database));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Null values are sent as DBNull.Value, because a parameter whose value is null is not
        /// sent to the server at all.
        /// </summary>
        static SqlCommand Command(SqlConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            var command = new SqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        public void CreateDatabase()
        {
            using var connection = OpenMaster();
            // CREATE DATABASE cannot take its name as a parameter, so the name is bracketed with
            // QUOTENAME and run as dynamic SQL from master. For example, "My DB" becomes [My DB].
            using var command = Command(connection, "DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name); EXEC (@sql);", ("@name", Database));
            command.ExecuteNonQuery();
        }

        public string GetCollationType()
        {
            using var connection = OpenMaster();
            using var command = Command(connection, "SELECT CONVERT(nvarchar(128), DATABASEPROPERTYEX(@name, 'Collation'))", ("@name", Database));
            // Returns null for a database that does not exist, because DATABASEPROPERTYEX then
            // yields NULL.
            return command.ExecuteScalar() as string;
        }

        /// <summary>
        /// Opening and disposing the connection is the whole test, and any failure to open throws
        /// to the caller. TestConnectionForCreation does the same against master.
        /// </summary>
        public void TestConnection()
        {
            using (OpenDatabase())
            {
            }
        }

        public void TestConnectionForCreation()
        {
            using (OpenMaster())
            {
            }
        }

        public List<string> DiscoverDatabases()
        {
            using var connection = OpenMaster();
            using var command = Command(connection, "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name");
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
                names.Add(reader.GetString(0));
            return names;
        }

        /// <summary>
        /// The named instances installed on this machine (from the registry) and the servers that
        /// answer on the network.
        /// </summary>
        public List<string> DiscoverServers()
        {
            var servers = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                // The default instance MSSQLSERVER is listed as (local), and each named instance n
                // becomes (local)\n, for example (local)\SQLEXPRESS.
                if (key != null)
                    servers.AddRange(key.GetValueNames().Select(n => n == "MSSQLSERVER" ? "(local)" : @"(local)\" + n));
            }

            var table = Microsoft.Data.Sql.SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow row in table.Rows)
            {
                var server = row["ServerName"] as string;
                var instance = row["InstanceName"] as string;
                // Rows without a server name are skipped. An instance name, when present, is
                // appended as server\instance.
                if (!string.IsNullOrWhiteSpace(server))
                    servers.Add(string.IsNullOrWhiteSpace(instance) ? server : server + "\\" + instance);
            }

            // The registry and network lists are merged; names that differ only in case collapse
            // to one, and the result is sorted.
            return servers.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s).ToList();
        }

        public void ParseConnectionString(string connectionString)
        {
            // Reads the parts back into the properties, so BuildConnectionString later rebuilds an
            // equivalent string from them.
            var builder = new SqlConnectionStringBuilder(connectionString);
            ServerName = builder.DataSource;
            Database = builder.InitialCatalog;
            IsIntegratedAuthentication = builder.IntegratedSecurity;
            Login = builder.UserID;
            Password = builder.Password;
        }

        public bool DatabaseExists()
        {
            using var connection = OpenMaster();
            using var command = Command(connection, "SELECT COUNT(1) FROM sys.databases WHERE name = @name", ("@name", Database));
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        public bool HasExistingOctopusSchema()
        {
            using var connection = OpenDatabase();
            // Only the presence of the node table in the dbo schema is checked.
            using var command = Command(connection, "SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @table", ("@table", NodeTable));
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        public void TestExistingOctopusConnection()
        {
            // Existence is checked first, so a missing database gets its own message instead of an
            // error from opening it.
            if (!DatabaseExists())
                throw new InvalidOperationException($"The database '{Database}' does not exist on {ServerName}.");
            if (!HasExistingOctopusSchema())
                throw new InvalidOperationException($"The database '{Database}' has not been set up for CalvaDor yet. Join a cluster only with the database of an existing CalvaDor.");
        }

        public IEnumerable<string> GetCalvaDorNodes()
        {
            using var connection = OpenDatabase();
            using var command = Command(connection, "SELECT Name FROM dbo.[" + NodeTable + "] ORDER BY Name");
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
                names.Add(reader.GetString(0));
            return names;
        }

        public void ClearCalvaDorNodes()
        {
            // A database without the node table has nothing to clear, and the DELETE would fail
            // there.
            if (!HasExistingOctopusSchema()) return;
            using var connection = OpenDatabase();
            using var command = Command(connection, "DELETE FROM dbo.[" + NodeTable + "]");
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The licence's node limit is judged by the server when the node starts; the manager admits a
        /// new node here only where no other node is registered, and never passes a licence check.
        /// </summary>
        public bool NewInstallIsWithinExistingLicenseAllowedNodes()
        {
            // Example: with nodes "A" and "B" registered and this machine named "b", A is another
            // node, so the result is false. With only "B" registered the result is true, because
            // names compare ignoring case.
            return !HasExistingOctopusSchema() || !GetCalvaDorNodes().Any(n => !string.Equals(n, Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The master key matches when it decrypts the certificate configuration the database holds.
        /// </summary>
        public bool MasterKeyMatchesExistingDatabase(string masterKey)
        {
            // A database without the node table counts as not set up, so the key is reported as
            // not matching.
            if (!HasExistingOctopusSchema()) return false;

            using var connection = OpenDatabase();
            using var command = Command(connection, "SELECT [JSON] FROM dbo.Configuration WHERE Id = @id", ("@id", CertificateConfiguration.GlobalId));
            // A missing row gives null, and the method returns false without calling the checker.
            var json = command.ExecuteScalar() as string;
            return json != null && masterKeyChecker.CanDecryptCertificateConfigurationWithMasterKey(json, masterKey, Serilog.Log.Logger);
        }
    }
}
