/*
 * Administers SQL Server for one connection string, which the constructor validates before
 * building a RawSqlQueryExecutor over it. Server-level work, such as checking database existence,
 * creating and dropping databases, managing logins and listing databases, passes a copy of that
 * string retargeted to master through GetConnectionStringForDatabase. User and role changes run
 * against the configured database. Names used in dynamic DDL are either bracket-escaped in C# or
 * passed as parameters and wrapped with QUOTENAME on the server. Other members read parts of the
 * connection string, probe version, edition and collation, retry connection tests, and list local
 * instances from the Windows registry.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Octopus.Core.Configuration;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Serilog;

namespace Octopus.Core.RelationalStorage;

public class SqlServerManager : ISqlServerManager
{
    /// <summary>
    /// Used as CreateDatabase's default collation. It is also the explicit COLLATE for principal
    /// name comparisons in LoginExists and UserExists.
    /// </summary>
    public const string DefaultDatabaseCollation = "Latin1_General_CI_AS";

    /// <summary>
    /// IsSqlServerVersionSupported compares against this value. For example, 12.0 fails, while 13.0
    /// and 15.0.2000 pass.
    /// </summary>
    public static Version MinimumSupportedVersion = Version.Parse("13.0");
    /// <summary>
    /// AddUserForLoginToRole uses ALTER ROLE at or above this version and sp_addrolemember below
    /// it.
    /// </summary>
    public readonly Version SqlServer2012 = Version.Parse("11.0");
    private readonly IRawSqlQueryExecutor queryExecutor;
    /// <summary>
    /// DiscoverDatabases hides these system databases; the comparer ignores case, so "Master" is
    /// hidden too.
    /// </summary>
    readonly HashSet<string> databaseExclusionList = new(StringComparer.OrdinalIgnoreCase) { "master", "msdb", "model", "tempdb" };

    public SqlServerManager(ISqlConnectionStringProvider sqlConnectionStringProvider, ILogger logger)
    {
        var connectionString = sqlConnectionStringProvider.GetConnectionString();
        // An invalid string throws ArgumentException here, before any field is set, so no instance
        // exists with a bad connection string.
        AssertConnectionString(connectionString);
        Logger = logger;
        ConnectionString = connectionString;
        // The executor defaults to the configured database. Calls below that need server scope
        // pass a master connection string explicitly.
        queryExecutor = new RawSqlQueryExecutor(ConnectionString);
    }
    /// <summary>
    /// DatabaseExists checks SqlException.Number against this value to decide whether to fall back
    /// to a connection test.
    /// </summary>
    public int InsufficientPermissionsErrorNumber => 916;
    public int CertificateRejectedErrorNumber => -2146893019;

    internal ILogger Logger { get; set; }

    public string ConnectionString { get; }

    public static void AssertConnectionString(string connectionString)
    {
        // Throws with the reason from IsValidConnectionString appended, so the caller sees which
        // rule failed.
        if (IsValidConnectionString(connectionString, out var reason))
            return;
        throw new ArgumentException("The provided database connection string is not valid: " + reason, nameof(connectionString));
    }

    /// <summary>
    /// The rules are checked in order: empty or whitespace input, then parse errors, then
    /// Integrated Security combined with a user or password, then Integrated Security on a
    /// non-Windows OS. For example, "Integrated Security=true;User ID=x" on Linux fails with the
    /// username/password reason, because that check runs first.
    /// </summary>
    public static bool IsValidConnectionString(string connectionString, out string reason)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            reason = "The database connection string is empty";
            return false;
        }

        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);

            if (builder.IntegratedSecurity && (!string.IsNullOrWhiteSpace(builder.UserID) || !string.IsNullOrWhiteSpace(builder.Password)))
            {
                reason = "The connection string is configured to use Integrated Security, but also has a username and password defined. Please delete the username and password, or disable Integrated Security.";
                return false;
            }

            if (builder.IntegratedSecurity && !OperatingSystem.IsWindows())
            {
                reason = "The connection string is configured to use Integrated Security. Integrated Security is not supported in non Windows OS.";
                return false;
            }

            reason = null;
            return true;
        }
        catch (Exception e)
        {
            // SqlConnectionStringBuilder throws on unknown keywords or bad values, and that
            // message becomes the reason instead of propagating.
            reason = e.Message;
            return false;
        }
    }

    public bool DatabaseExists(string name = null)
    {
        try
        {
            // The query runs through master, so a missing target database still gives a count of 0
            // instead of a login failure. With no name given, the Initial Catalog from the
            // configured string is checked.
            var result = queryExecutor.ExecuteScalar<int>("SELECT COUNT(*) FROM sys.databases WHERE name = @name",
                new Dictionary<string, object> { { "name", name ?? GetDatabaseNameFromConnectionString() } },
                GetConnectionStringForDatabase("master"));

            return result > 0;
        }
        catch (SqlException ex)
        {
            // For this error, existence is decided by actually connecting. TestConnection(true,
            // ...) retries for its default 60 seconds and then rethrows the last failure, so this
            // path returns true or throws.
            if (ex.Number == InsufficientPermissionsErrorNumber)
                return TestConnection(true, name);

            throw;
        }
    }

    static string EscapeIdentifier(string name)
    {
        // Doubling ']' lets the name sit inside [ ] as a delimited identifier; for example, "a]b"
        // becomes [a]]b]. Null passes through as null.
        return name?.Replace("]", "]]");
    }

    public static string GetExclusiveAccessSql(string databaseName)
    {
        var escapedName = EscapeIdentifier(databaseName);
        // Editions whose name contains "Azure" get RESTRICTED_USER, and all others get
        // SINGLE_USER. ROLLBACK IMMEDIATE rolls back other sessions' open transactions so the
        // caller can take exclusive access.
        return $@"
if (cast ((SELECT SERVERPROPERTY ('edition')) as varchar(128)) like '%Azure%') begin
    ALTER DATABASE [{escapedName}] SET RESTRICTED_USER WITH ROLLBACK IMMEDIATE;
end else begin
    ALTER DATABASE [{escapedName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
end";
    }

    public void DeleteDatabase(string name = null, TimeSpan? timeout = null)
    {
        var databaseName = name ?? GetDatabaseNameFromConnectionString();
        Logger.Verbose("Deleting database {Database} from {DatabaseServer}...", databaseName, GetServerNameOrAddress());

        // The exclusive-access script and the DROP run in one batch on master, so other sessions
        // are cleared immediately before the drop.
        var commandText = $@"
{GetExclusiveAccessSql(databaseName)}
DROP DATABASE [{EscapeIdentifier(databaseName)}]";

        // The default timeout is 2 minutes. The executor's return value is logged as the exit
        // code.
        var result = queryExecutor.ExecuteNonQuery(commandText, connectionString: GetConnectionStringForDatabase("master"), commandTimeout: timeout ?? TimeSpan.FromMinutes(2));

        Logger.Information("Deleted database {Database} from {DatabaseServer} with exit code: {ExitCode}", databaseName, GetServerNameOrAddress(), result);
    }

    public void CreateDatabase(string name = null, string collation = DefaultDatabaseCollation, TimeSpan? timeout = null)
    {
        var databaseName = name ?? GetDatabaseNameFromConnectionString();
        Logger.Verbose("Creating database {Database} in {DatabaseServer}...", databaseName, GetServerNameOrAddress());

        // The collation is appended to the SQL unquoted, so only word characters are accepted.
        // "Latin1_General_CI_AS" passes, while "Latin1 General" throws before anything runs.
        if (!string.IsNullOrEmpty(collation) && !Regex.IsMatch(collation, @"^\w+$"))
            throw new ArgumentException("The collation name is not valid.", nameof(collation));

        // Runs on master with a 5-minute default timeout.
        queryExecutor.ExecuteNonQuery("CREATE DATABASE [" + EscapeIdentifier(databaseName) + "] COLLATE " + collation,
            connectionString: GetConnectionStringForDatabase("master"),
            commandTimeout: timeout ?? TimeSpan.FromMinutes(5));
        Logger.Information("Created database {Database} in {DatabaseServer}", databaseName, GetServerNameOrAddress());
    }

    public bool DatabaseHasExistingOctopusSchema()
    {
        // Runs against the configured database; the presence of the CalvaDorNode table marks
        // an existing schema.
        var result = queryExecutor.ExecuteScalar<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'CalvaDorNode'");

        return result > 0;
    }

    public bool LoginExists(string name)
    {
        var result = queryExecutor.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM [sys].[server_principals] WHERE name COLLATE {DefaultDatabaseCollation} = @name",
            new Dictionary<string, object> { { "name", name } },
            GetConnectionStringForDatabase("master"));

        return result > 0;
    }

    public void CreateLoginFromWindows(string name, string defaultDatabase = "master", string defaultLanguage = "us_english")
    {
        Logger.Verbose("Creating server principal {Principal} with default database {Database} and default language {DatabaseLanguage}...", name, defaultDatabase, defaultLanguage);
        // Values travel as parameters and QUOTENAME builds the CREATE LOGIN text on the server,
        // because identifiers in that statement can't be parameters. It runs on master.
        queryExecutor.ExecuteNonQuery(@"
DECLARE @sql nvarchar(max)='CREATE LOGIN ' + QUOTENAME(@name) + ' FROM WINDOWS WITH DEFAULT_DATABASE=' + QUOTENAME(@defaultDatabase) + ', DEFAULT_LANGUAGE=' + QUOTENAME(@defaultLanguage)
EXEC(@sql)",
            new Dictionary<string, object> { { "name", name }, { "defaultDatabase", defaultDatabase }, { "defaultLanguage", defaultLanguage } },
            GetConnectionStringForDatabase("master"));

        Logger.Verbose("Created server principal {Principal} with default database {Database} and default language {DatabaseLanguage}", name, defaultDatabase, defaultLanguage);
    }

    public void DeleteLogin(string name)
    {
        Logger.Verbose("Deleting server principal {Principal}...", name);
        // Uses the same parameter-plus-QUOTENAME pattern as CreateLoginFromWindows, also on
        // master.
        queryExecutor.ExecuteNonQuery(@"
DECLARE @sql nvarchar(max)='DROP LOGIN ' + QUOTENAME(@name)
EXEC(@sql)", new Dictionary<string, object> { { "name", name } }, GetConnectionStringForDatabase("master"));

        Logger.Information("Deleted server principal {Principal}", name);
    }

    public bool UserExists(string userName, string database = null)
    {
        // A null database checks the configured database.
        var result = queryExecutor.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM [sys].[database_principals] WHERE name COLLATE {DefaultDatabaseCollation} = @userName",
            new Dictionary<string, object> { { "userName", userName } },
            GetConnectionStringForDatabase(database));

        return result > 0;
    }

    public bool UserExistsForLogin(string loginName, string database = null)
    {
        // Matching on sid finds the database user mapped to the login even when the user has a
        // different name. No COLLATE is forced here, unlike LoginExists.
        var result = queryExecutor.ExecuteScalar<int>("SELECT COUNT(*) FROM [sys].[server_principals] sp JOIN [sys].[database_principals] dp ON sp.sid = dp.sid WHERE sp.name = @loginName",
            new Dictionary<string, object> { { "loginName", loginName } },
            GetConnectionStringForDatabase(database));

        return result > 0;
    }

    public void CreateUserForLogin(string userName, string loginName, string defaultSchema = "dbo")
    {
        Logger.Verbose("Creating database principal {Principal} for server principal {DatabaseLogin} with the default schema {DatabaseSchema}...", userName, loginName, defaultSchema);
        // No connection string is passed, so the user is created in the configured database.
        queryExecutor.ExecuteNonQuery(@"
DECLARE @sql nvarchar(max)='CREATE USER ' + QUOTENAME(@userName) + ' FOR LOGIN ' + QUOTENAME(@loginName) + ' WITH DEFAULT_SCHEMA=' + QUOTENAME(@defaultSchema)
EXEC(@sql)",
            new Dictionary<string, object> { { "userName", userName }, { "loginName", loginName }, { "defaultSchema", defaultSchema } });

        Logger.Information("Created database principal {Principal} for server principal {DatabaseLogin} with the default schema {DatabaseSchema}", userName, loginName, defaultSchema);
    }

    public void DeleteUser(string userName)
    {
        Logger.Verbose("Deleting database user {Principal} ...", userName);
        // Drops the user from the configured database, building the name with QUOTENAME.
        queryExecutor.ExecuteNonQuery(@"
DECLARE @sql nvarchar(max)='DROP USER ' + QUOTENAME(@userName)
EXEC(@sql)", new Dictionary<string, object> { { "userName", userName } });

        Logger.Information("Deleted database principal {Principal}", userName);
    }

    public void AddUserForLoginToRole(string loginName, string roleName)
    {
        Logger.Information("Ensuring the database principal mapped to {DatabaseLogin} belongs to the role {DatabaseRole}...", loginName, roleName);


        // TryGetSqlServerVersion opens a connection. If the version string doesn't parse or is
        // below 11.0, the sp_addrolemember branch runs. For example, "16.00.1000" parses as
        // 16.0.1000 and takes the ALTER ROLE path.
        if (TryGetSqlServerVersion(out var sqlServerVersion) && sqlServerVersion >= SqlServer2012)
        {
            // The script finds the user mapped to the login by sid. It does nothing when there is
            // no such user or when the user is dbo.
            queryExecutor.ExecuteNonQuery(@"
DECLARE @userName nvarchar(max)=(SELECT dp.name FROM [sys].[server_principals] sp JOIN [sys].[database_principals] dp ON sp.sid = dp.sid WHERE sp.name COLLATE Latin1_General_CI_AS = @loginName)

IF @userName IS NOT NULL AND @userName <> 'dbo'
BEGIN
  DECLARE @sql nvarchar(max)='ALTER ROLE ' + QUOTENAME(@roleName) + ' ADD MEMBER ' + QUOTENAME(@userName)
  EXEC(@sql)
END",
                new Dictionary<string, object> { { "loginName", loginName }, { "roleName", roleName } });
        }
        else
        {
            // The same lookup and the same guards as the ALTER ROLE script, but membership is
            // added through sp_addrolemember.
            queryExecutor.ExecuteNonQuery(@"
DECLARE @userName nvarchar(max)=(SELECT dp.name FROM [sys].[server_principals] sp JOIN [sys].[database_principals] dp ON sp.sid = dp.sid WHERE sp.name COLLATE Latin1_General_CI_AS = @loginName)

IF @userName IS NOT NULL AND @userName <> 'dbo'
BEGIN
  DECLARE @sql nvarchar(max)='sp_addrolemember @rolename=' + QUOTENAME(@roleName) + ', @membername=' + QUOTENAME(@userName)
  EXEC(@sql)
END",
                new Dictionary<string, object> { { "loginName", loginName }, { "roleName", roleName } });
        }
    }

    public bool TableExists(string tableName)
    {
        return queryExecutor.TableExists(tableName);
    }

    public bool ColumnExists(string tableName, string columnName)
    {
        return queryExecutor.ColumnExists(tableName, columnName);
    }

    public bool TryGetSqlServerVersion(out Version sqlServerVersion)
    {
        // Every call opens a new connection, and failures from Open propagate. False is returned
        // only when ServerVersion can't be parsed.
        using (var connection = new SqlConnection(ConnectionString))
        {
            connection.Open();
            return Version.TryParse(connection.ServerVersion, out sqlServerVersion);
        }
    }

    public bool IsAzureSql()
    {
        var engineEdition = queryExecutor.ExecuteScalar<int>("SELECT SERVERPROPERTY('EngineEdition')");
        return engineEdition == 5 || engineEdition == 8;
    }

    public string GetConnectionStringDescription()
    {
        // Only the server, database, authentication type and user appear here; the password is
        // never included.
        var sb = new System.Text.StringBuilder();

        sb.AppendLine($"SQL Server: {GetServerNameOrAddress()}");
        sb.AppendLine($"SQL Database: {GetDatabaseNameFromConnectionString()}");
        sb.AppendLine($"Authentication Type: {GetAuthenticationTypeForSqlConnection()}");
        sb.AppendLine($"User: {GetUsernameForSqlConnection()}");

        return sb.ToString();
    }

    public string GetDatabaseNameFromConnectionString()
    {
        // Each helper re-parses ConnectionString instead of caching a builder.
        var connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
        return connectionStringBuilder.InitialCatalog;
    }

    public string GetAuthenticationTypeForSqlConnection()
    {
        var connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
        if (!connectionStringBuilder.IntegratedSecurity) return "SQL Server Credentials";
        return "Windows Integrated Security";
    }

    public string GetUsernameForSqlConnection()
    {
        var connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
        if (OperatingSystem.IsWindows())
        {
            if (!connectionStringBuilder.IntegratedSecurity) return connectionStringBuilder.UserID;
            // With Integrated Security, the identity that authenticates is the current process's
            // Windows account, so that name is reported instead of User ID.
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        }

        return connectionStringBuilder.UserID;
    }

    public string GetServerNameOrAddress()
    {
        var connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
        return connectionStringBuilder.DataSource;
    }

    public string GetConnectionStringForDatabase(string databaseName = null)
    {
        if (databaseName is null)
            return ConnectionString;
        // All other settings, such as server and credentials, are kept. For example, a string with
        // Database=app retargeted to "master" differs only in Initial Catalog.
        var builder = new SqlConnectionStringBuilder(ConnectionString) { InitialCatalog = databaseName };
        return builder.ToString();
    }

    public bool TestConnection(bool throwException = true, string databaseName = null, TimeSpan? timeout = null)
    {
        Logger.Verbose("Testing connection to {Database} at {DatabaseServer} as {DatabaseLogin}...", databaseName ?? GetDatabaseNameFromConnectionString(), GetServerNameOrAddress(), GetUsernameForSqlConnection());

        // The default is 60 seconds. A zero or negative timeout skips the loop, so no attempt is
        // made and false is returned.
        var timeoutSeconds = timeout ?? TimeSpan.FromSeconds(60);
        var circuitBreaker = System.Diagnostics.Stopwatch.StartNew();
        Exception lastException = null;
        var attemptCount = 0;
        while (circuitBreaker.Elapsed < timeoutSeconds)
        {
            try
            {
                attemptCount++;
                // Each Open can itself block up to the string's connect timeout, so fewer attempts
                // than one per second may fit in the window.
                using var connection = new SqlConnection(GetConnectionStringForDatabase(databaseName));
                connection.Open();
                return true;
            }
            catch (Exception e)
            {
                Logger.Verbose(e, "Database connection attempt {AttemptCount} to {Database} failed.", attemptCount, databaseName);
                lastException = e;
            }

            // The one-second pause happens only after a failure; a success returns immediately.
            System.Threading.Thread.Sleep(1000);
        }

        if (lastException != null)
        {
            Logger.Information(lastException, "Connection test to {Database} timed out after trying {AttemptCount} times over {Elapsed}.", databaseName ?? GetDatabaseNameFromConnectionString(), attemptCount, circuitBreaker.Elapsed);
            if (throwException)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(lastException).Throw();
        }

        return false;
    }

    public string GetServerCollation()
    {
        var result = queryExecutor.ExecuteScalar<string>("SELECT CONVERT (varchar, SERVERPROPERTY('collation'))");

        return result;
    }

    public string GetDatabaseCollation()
    {
        // Runs on the configured connection and looks up the database named in Initial Catalog.
        var result = queryExecutor.ExecuteScalar<string>("select collation_name from sys.databases where name = @databaseName",
            new Dictionary<string, object> { { "databaseName", GetDatabaseNameFromConnectionString() } });

        return result;
    }

    public List<string> DiscoverServers()
    {
        // ToList drains the iterator, so its registry keys are closed before this returns.
        return DiscoverFromLocalInstances().ToList();
    }

    static IEnumerable<string> DiscoverFromLocalInstances()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        // The 64-bit registry view is opened explicitly so a 32-bit process still sees 64-bit
        // instances.
        var localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var instanceNamesSqlKey = localMachineX64View.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
        if (instanceNamesSqlKey != null)
        {
            // Each value name is an instance name. The default instance MSSQLSERVER maps to
            // "(local)", and a named instance such as SQLEXPRESS maps to "(local)\SQLEXPRESS".
            foreach (var instanceName in instanceNamesSqlKey.GetValueNames())
                if (string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                    yield return @"(local)";
                else
                    yield return @"(local)\" + instanceName;
            instanceNamesSqlKey.Close();
        }

        localMachineX64View.Close();
    }

    public List<string> DiscoverDatabases()
    {
        // Lists every database on the server through master, whatever database the configured
        // string points to.
        using (var connection = new SqlConnection(GetConnectionStringForDatabase("master")))
        using (var command = new SqlCommand("select name from sys.databases", connection))
        {
            connection.Open();
            using (var reader = command.ExecuteReader())
            {
                var databases = new List<string>();

                while (reader.Read())
                {
                    var database = reader.GetString(0);
                    if (!databaseExclusionList.Contains(database))
                        databases.Add(database);
                }

                return databases;
            }
        }
    }

    public int ExecuteNonQuery(string commandText,
        IDictionary<string, object> commandParameters = null,
        string connectionString = null,
        TimeSpan? commandTimeout = null)
    {
        // Passes straight through to the executor that the constructor built from the validated
        // connection string.
        return queryExecutor.ExecuteNonQuery(commandText, commandParameters, connectionString, commandTimeout);
    }

    public void ExecuteReader(string commandText,
        Action<IDataReader> readerAction,
        IDictionary<string, object> commandParameters = null,
        string connectionString = null,
        TimeSpan? commandTimeout = null)
    {
        queryExecutor.ExecuteReader(commandText, readerAction, commandParameters, connectionString, commandTimeout);
    }

    public T ExecuteScalar<T>(string commandText,
        IDictionary<string, object> commandParameters = null,
        string connectionString = null,
        TimeSpan? commandTimeout = null)
    {
        return queryExecutor.ExecuteScalar<T>(commandText, commandParameters, connectionString, commandTimeout);
    }

    public static bool IsSqlServerVersionSupported(Version version)
    {
        // A static check with no connection; see MinimumSupportedVersion for worked cases.
        return version >= MinimumSupportedVersion;
    }
}
