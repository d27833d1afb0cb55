/*
 * Resolves server configuration keys from environment variables instead of a configuration file.
 * The constructor passes the base class three lists: the accepted configuration keys, an empty
 * array, and the environment variables to read. MapConfigurationValue then turns each key into the
 * value of its variable, looked up by name in the base class's EnvironmentValues. The database key
 * is the one exception: BuildConnectionString assembles it from several SQL variables. Legacy
 * startup keys resolve to null, and any other unlisted key throws.
 */
using System;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;
using Octopus.Shared.Startup;

namespace CalvaDor.Configuration
{
    public class MapsServerEnvironmentValuesToConfigItems: MapsEnvironmentValuesToConfigItems
    {
        /// <summary>
        /// The two static arrays passed here are filled before any instance is built, because C#
        /// runs static initialisers before the first instance constructor.
        /// </summary>
        public MapsServerEnvironmentValuesToConfigItems(ILogFileOnlyLogger log) 
            : base(log,  SupportedConfigurationKeys, Array.Empty<EnvironmentVariable>(), SupportedEnvironmentValues)
        {
        }

        // NOTE: NEVER change EnvironmentVariable names
        static readonly EnvironmentVariable MasterKey = EnvironmentVariable.Sensitive("OCTOPUS_MASTER_KEY", "master key");
        static readonly EnvironmentVariable ForceSsl = EnvironmentVariable.PlaintText("OCTOPUS_FORCE_SSL");
        static readonly EnvironmentVariable ListenPrefixes = EnvironmentVariable.PlaintText("OCTOPUS_LISTEN_PREFIXES");
        static readonly EnvironmentVariable ListenPrefixesSsl = EnvironmentVariable.PlaintText("OCTOPUS_LISTEN_PREFIXES_SSL");
        static readonly EnvironmentVariable RequestLogging = EnvironmentVariable.PlaintText("OCTOPUS_REQUEST_LOGGING"); 
        static readonly EnvironmentVariable NodeName = EnvironmentVariable.PlaintText("OCTOPUS_NODE_NAME");
        /// <summary>
        /// These SQL variables are internal and have no case of their own in the switch.
        /// BuildConnectionString reads them and combines them into the single database connection
        /// string key.
        /// </summary>
        internal static readonly EnvironmentVariable SqlConnectionString = EnvironmentVariable.PlaintText("SQL_CONNECTION");
        internal static readonly EnvironmentVariable SqlServerName = EnvironmentVariable.PlaintText("SQL_SERVER_NAME");
        internal static readonly EnvironmentVariable SqlServerPort = EnvironmentVariable.PlaintText("SQL_SERVER_PORT");
        internal static readonly EnvironmentVariable SqlDatabase = EnvironmentVariable.PlaintText("SQL_SERVER_DATABASE");
        internal static readonly EnvironmentVariable SqlUser = EnvironmentVariable.PlaintText("SQL_SERVER_USER");
        internal static readonly EnvironmentVariable SqlPassword = EnvironmentVariable.Sensitive("SQL_SERVER_PASSWORD", "SQL server password");
        static readonly EnvironmentVariable GitCacheFullThresholdMb = EnvironmentVariable.PlaintText("OCTOPUS__Git__CacheFullThresholdMb");
        static readonly EnvironmentVariable ServicesPort = EnvironmentVariable.PlaintText("OCTOPUS_SERVICES_PORT");
        static readonly EnvironmentVariable GrpcServicesPort = EnvironmentVariable.PlaintText("OCTOPUS_GRPC_SERVICES_PORT");
        static readonly EnvironmentVariable GrpcInsecureListener = EnvironmentVariable.PlaintText("OCTOPUS_GRPC_INSECURE_LISTENER");
        static readonly EnvironmentVariable WebsocketPrefix = EnvironmentVariable.PlaintText("OCTOPUS_WEBSOCKET_PREFIX");
        static readonly EnvironmentVariable PackageCacheDays = EnvironmentVariable.PlaintText("OCTOPUS_DAYS_TO_CACHE_PACKAGES");
        static readonly EnvironmentVariable LowDiskThreshold = EnvironmentVariable.PlaintText("OCTOPUS_LOW_DISK_THRESHOLD");
        static readonly EnvironmentVariable CacheFullThreshold = EnvironmentVariable.PlaintText("OCTOPUS_CACHE_FULL_THRESHOLD");
        static readonly EnvironmentVariable TaskCap = EnvironmentVariable.PlaintText("OCTOPUS_TASK_CAP");
        static readonly EnvironmentVariable PackageDir = EnvironmentVariable.PlaintText("OCTOPUS_CUSTOM_PACKAGE_DIRECTORY");
        static readonly EnvironmentVariable BuiltInWorkerDomain = EnvironmentVariable.PlaintText("OCTOPUS_BUILTIN_WORKER_DOMAIN");
        static readonly EnvironmentVariable BuiltInWorkerUser = EnvironmentVariable.PlaintText("OCTOPUS_BUILTIN_WORKER_USER");
        static readonly EnvironmentVariable BuiltInWorkerPassword = EnvironmentVariable.Sensitive("OCTOPUS_BUILTIN_WORKER_PASSWORD", "internal worker's user's password");


        // Legacy configuration settings used outside of server config so not in the configuration file
        static readonly string[] LegacySettingsUsedDuringStartupInitialisation = new[]
        {
            "Octopus.Upgrades.AllowChecking",
            "Octopus.Upgrades.IncludeStatistics",
            "Octopus.WebPortal.CorsWhitelist",
            "Octopus.WebPortal.ContentSecurityPolicyEnabled",
            "Octopus.WebPortal.ReferrerPolicy",
            "Octopus.WebPortal.XFrameOptionAllowFrom",
            "Octopus.WebPortal.AuthenticationMode",
            "Octopus.ExternalWorker.Address",
            "Octopus.ExternalWorker.Thumbprint"
        };

        /// <summary>
        /// Union drops duplicate keys. Every key in this array has a case in MapConfigurationValue,
        /// either directly or through the legacy-key guard. A key added here without a matching
        /// case falls through to the default branch and throws.
        /// </summary>
        static readonly string[] SupportedConfigurationKeys = LegacySettingsUsedDuringStartupInitialisation
            .Union(new[] {
                "Octopus.Storage.ExternalDatabaseConnectionString",
                "Octopus.Storage.MasterKey",
                "Octopus.Storage.GitCacheFullThresholdMb",
                "Octopus.Communications.ServicesPort",
                "Octopus.Communications.GrpcServicesPort",
                "Octopus.Communications.GrpcInsecureListener",
                "Octopus.Communications.WebSocketPrefix",
                "Octopus.PackageCache.DaysToCachePackages",
                "Octopus.PackageCache.LowDiskspaceThresholdGigabytes",
                "Octopus.PackageCache.CacheDirectoryFullThresholdGigabytes",
                "Octopus.Tasks.MaxConcurrentTasks",
                "Octopus.WebPortal.ListenPrefixesSsl",
                "Octopus.WebPortal.ListenPrefixes",
                "Octopus.WebPortal.ForceSsl",
                "Octopus.WebPortal.RequestLoggingEnabled",
                "CalvaDor.NodeName",
                "Octopus.Deployment.CustomBundledPackageDirectory",
                "Octopus.BuiltInWorker.CustomAccountDomain",
                "Octopus.BuiltInWorker.CustomAccountUserName",
                "Octopus.BuiltInWorker.CustomAccountPassword",
                "Octopus.Calamari.Executable"
            })
            .ToArray();

        /// <summary>
        /// Static initialisers run in textual order, so each variable referenced here must be
        /// declared above this array, or its slot would hold null.
        /// </summary>
        internal static readonly EnvironmentVariable[] SupportedEnvironmentValues = new[]
        {
            MasterKey,
            ForceSsl,
            ListenPrefixes,
            ListenPrefixesSsl,
            RequestLogging,
            NodeName,
            SqlConnectionString,
            SqlServerName,
            SqlServerPort,
            SqlDatabase,
            SqlUser,
            SqlPassword,
            ServicesPort,
            GrpcServicesPort,
            GrpcInsecureListener,
            WebsocketPrefix,
            PackageCacheDays,
            LowDiskThreshold,
            CacheFullThreshold,
            TaskCap,
            PackageDir,
            BuiltInWorkerDomain,
            BuiltInWorkerUser,
            BuiltInWorkerPassword,
            GitCacheFullThresholdMb,
            // The following are passed as environment variables to the tentacle, but without the prefix, so are only passed as environment variables
            EnvironmentVariable.PlaintText("OCTOPUS_CALAMARI_EXECUTABLE")
        };

        /// <summary>
        /// Matches the key by exact, case-sensitive string comparison and returns the raw string of
        /// the matching environment variable. Parsing into ports, booleans or numbers is left to
        /// the caller.
        /// </summary>
        protected override string MapConfigurationValue(string configurationSettingName)
        {
            switch (configurationSettingName)
            {
                // This is the only key whose value is computed rather than read from one variable.
                case "Octopus.Storage.ExternalDatabaseConnectionString":
                    return BuildConnectionString();
                case "Octopus.Storage.MasterKey":
                    return EnvironmentValues[MasterKey.Name];
                case "Octopus.Storage.GitCacheFullThresholdMb":
                    return EnvironmentValues[GitCacheFullThresholdMb.Name];
                case "Octopus.WebPortal.ForceSsl":
                    return EnvironmentValues[ForceSsl.Name];
                case "Octopus.WebPortal.ListenPrefixes":
                    return EnvironmentValues[ListenPrefixes.Name];
                case "Octopus.WebPortal.RequestLoggingEnabled":
                    return EnvironmentValues[RequestLogging.Name];
                case "Octopus.WebPortal.ListenPrefixesSsl":
                    return EnvironmentValues[ListenPrefixesSsl.Name];
                case "CalvaDor.NodeName":
                    return EnvironmentValues[NodeName.Name];
                case "Octopus.Communications.ServicesPort":
                    return EnvironmentValues[ServicesPort.Name];
                case "Octopus.Communications.GrpcServicesPort":
                    return EnvironmentValues[GrpcServicesPort.Name];
                case "Octopus.Communications.GrpcInsecureListener":
                    return EnvironmentValues[GrpcInsecureListener.Name];
                case "Octopus.Communications.WebSocketPrefix":
                    return EnvironmentValues[WebsocketPrefix.Name];
                case "Octopus.PackageCache.DaysToCachePackages":
                    return EnvironmentValues[PackageCacheDays.Name];
                case "Octopus.PackageCache.LowDiskspaceThresholdGigabytes":
                    return EnvironmentValues[LowDiskThreshold.Name];
                case "Octopus.PackageCache.CacheDirectoryFullThresholdGigabytes":
                    return EnvironmentValues[CacheFullThreshold.Name];
                case "Octopus.Tasks.MaxConcurrentTasks":
                    return EnvironmentValues[TaskCap.Name];
                case "Octopus.Deployment.CustomBundledPackageDirectory":
                    return EnvironmentValues[PackageDir.Name];
                case "Octopus.BuiltInWorker.CustomAccountDomain":
                    return EnvironmentValues[BuiltInWorkerDomain.Name];
                case "Octopus.BuiltInWorker.CustomAccountUserName":
                    return EnvironmentValues[BuiltInWorkerUser.Name];
                case "Octopus.BuiltInWorker.CustomAccountPassword":
                    return EnvironmentValues[BuiltInWorkerPassword.Name];
                case "Octopus.Calamari.Executable":
                    // This variable is declared inline in SupportedEnvironmentValues with no named
                    // field, so this literal must match that declaration exactly.
                    return EnvironmentValues["OCTOPUS_CALAMARI_EXECUTABLE"];


                // CalvaDorHost.InstallService is a static method that is not p
                // part of the Autofac container, so it can't use the MapsServerEnvironmentValuesToConfigItems class
                // to get a hold of the DomainAndUser value. We special case in the mapping below so that no exception is
                // thrown if these settings are not populated.
                case var config when LegacySettingsUsedDuringStartupInitialisation.Contains(config):
                    return null;
                default:
                    // A key that differs from a listed one only in letter case, such as
                    // "octopus.storage.masterkey", also ends up here.
                    throw new ArgumentException("Unknown configuration setting " + configurationSettingName);
            }
        }

        /// <summary>
        /// Picks a source for the connection string in priority order: a complete connection
        /// string, then separate parts, then nothing. From parts it sets the catalog, server and
        /// optional port, and either SQL or integrated authentication, then serialises the result
        /// with SqlConnectionStringBuilder.
        /// </summary>
        private string BuildConnectionString()
        {
            // A non-blank full connection string wins outright, and every other SQL variable is
            // then ignored.
            if (!string.IsNullOrWhiteSpace(EnvironmentValues[SqlConnectionString.Name]))
            {
                return EnvironmentValues[SqlConnectionString.Name];
            }

            // Without a database name, the server, port and credentials are not used, and the key
            // resolves to null.
            if (string.IsNullOrWhiteSpace(EnvironmentValues[SqlDatabase.Name]))
                return null;

            var builder = new SqlConnectionStringBuilder();
            builder.InitialCatalog = EnvironmentValues[SqlDatabase.Name];

            if (!string.IsNullOrWhiteSpace(EnvironmentValues[SqlServerName.Name]))
            {
                builder.DataSource = EnvironmentValues[SqlServerName.Name];

                // The port is used only when a server name is given. For example, server "db01"
                // and port "1433" give a data source of "db01,1433", while a port with no server
                // is dropped.
                if (!string.IsNullOrWhiteSpace(EnvironmentValues[SqlServerPort.Name]))
                {
                    builder.DataSource += "," + EnvironmentValues[SqlServerPort.Name];
                }
            }
            else
            {
                // In SQL Server, "." names the default instance on the local machine.
                builder.DataSource = ".";
            }

            // Entered when either credential is supplied.
            if (!string.IsNullOrWhiteSpace(EnvironmentValues[SqlUser.Name]) || !string.IsNullOrWhiteSpace(EnvironmentValues[SqlPassword.Name]))
            {
                // The credentials must come as a pair. A user without a password, or a password
                // without a user, throws here and no string is built.
                if (string.IsNullOrWhiteSpace(EnvironmentValues[SqlUser.Name]) || string.IsNullOrWhiteSpace(EnvironmentValues[SqlPassword.Name]))
                    throw new ArgumentException("SQL username/password details incomplete, only one of the pair has been specified");

                builder.IntegratedSecurity = false;
                builder.UserID = EnvironmentValues[SqlUser.Name];
                builder.Password = EnvironmentValues[SqlPassword.Name];
            }
            else
            {
                // With neither credential set, the connection uses the Windows identity of the
                // process.
                builder.IntegratedSecurity = true;
            }

            return builder.ToString();
        }
    }
}
