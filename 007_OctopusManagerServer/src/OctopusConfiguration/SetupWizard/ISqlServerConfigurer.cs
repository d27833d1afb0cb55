/*
 * Describes a SQL Server setup helper: connection settings as read-write properties, a connection
 * string provider, and operations to find servers and databases, test connections, create a
 * database, and inspect an existing schema's nodes, license limits and master key.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Octopus.Core.RelationalStorage;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    public interface ISqlServerConfigurer
    {
        bool IsIntegratedAuthentication { get; set; }
        string Login { get; set; }
        string Password { get; set; }
        string ServerName { get; set; }
        string Database { get; set; }
        ISqlConnectionStringProvider ConnectionStringProvider { get; }
        void CreateDatabase();
        string GetCollationType();
        void TestConnection();
        void TestConnectionForCreation();
        List<string> DiscoverDatabases();
        List<string> DiscoverServers();
        void ParseConnectionString(string connectionString);
        bool DatabaseExists();
        bool HasExistingOctopusSchema();
        void TestExistingOctopusConnection();
        IEnumerable<string> GetCalvaDorNodes();
        void ClearCalvaDorNodes();
        bool NewInstallIsWithinExistingLicenseAllowedNodes();
        bool MasterKeyMatchesExistingDatabase(string masterKey);
    }
}
