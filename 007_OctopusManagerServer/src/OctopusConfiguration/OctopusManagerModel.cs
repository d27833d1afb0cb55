/*
 * Loads one server instance's settings from its XML configuration file into bindable properties
 * for a management screen, and checks in the background whether that instance's database holds a
 * license record. Load stores the instance name and file path, then Reload opens a fresh key-value
 * store and fills in the database, listen prefix, home, log and proxy values. Reload then starts
 * the license check without waiting for it and replaces the service watcher. Each setter raises a
 * change notification only when the value really changes, and setters that feed computed flags
 * also notify those flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Installation;
using Octopus.Core.RelationalStorage;
using Octopus.Core.WebPortal;
using Octopus.Configuration;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Shared.Controls;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;
using Serilog;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Manager.Server.OctopusConfiguration
{
    /// <summary>
    /// View model for one instance; Load must be called before the configuration-derived properties
    /// hold values.
    /// </summary>
    public class OctopusManagerModel : ViewModel
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IApplicationInstanceSelector selector;
        /// <summary>
        /// Path read by LoadConfiguration on every call, so it must be set before Reload or
        /// GetMasterKey runs.
        /// </summary>
        string configurationFilePath;
        string authenticationMode;
        bool forceSsl;
        string databaseSummary;
        string databaseConnectionInfo;
        string databaseConnectionString;
        string homeDirectory;
        string nodeServerConfigurationUri;
        string logsDirectory;
        readonly ObservableCollection<Uri> listenPrefixes = new ObservableCollection<Uri>();
        ComposedServiceWatcher octopusServiceWatcher;
        string proxyStatus;
        bool hasLicenseConfigured;
        /// <summary>
        /// Null or empty means the last license check raised no error.
        /// </summary>
        string? licenseCheckError;
        bool isCheckingLicense;

        public OctopusManagerModel(IOctopusFileSystem fileSystem, IApplicationInstanceSelector selector)
        {
            this.fileSystem = fileSystem;
            this.selector = selector;
        }

        public string InstanceName { get; set; }
        public string ConfigurationFilePath
        {
            get
            {
                return configurationFilePath;
            }
            set
            {
                if (value == configurationFilePath) return;
                configurationFilePath = value;
                OnPropertyChanged();
            }
        }

        public string AuthenticationMode
        {
            get
            {
                return authenticationMode;
            }
            set
            {
                if (value == authenticationMode) return;
                authenticationMode = value;
                OnPropertyChanged();
            }
        }

        public bool ForceSsl
        {
            get
            {
                return forceSsl;
            }
            set
            {
                if (value == forceSsl) return;
                forceSsl = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseSummary
        {
            get
            {
                return databaseSummary;
            }
            set
            {
                if (value == databaseSummary) return;
                databaseSummary = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseConnectionInfo
        {
            get
            {
                return databaseConnectionInfo;
            }
            set
            {
                if (value == databaseConnectionInfo) return;
                databaseConnectionInfo = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseConnectionString
        {
            get
            {
                return databaseConnectionString;
            }
            set
            {
                if (value == databaseConnectionString) return;
                databaseConnectionString = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Relies on the format built in Reload: an empty initial catalog gives "Database=;
        /// Integrated Security=...", which contains "Database=;", so the result is false.
        /// </summary>
        public bool DatabaseIsConfigured { get { return !DatabaseConnectionInfo.Contains("Database=;"); } }

        public string HomeDirectory
        {
            get
            {
                return homeDirectory;
            }
            set
            {
                if (value == homeDirectory) return;
                homeDirectory = value;
                OnPropertyChanged();
            }
        }

        public string NodeServerConfigurationUri
        {
            get
            {
                return nodeServerConfigurationUri;
            }
            set
            {
                if (value == nodeServerConfigurationUri) return;
                nodeServerConfigurationUri = value;
                OnPropertyChanged();
            }
        }

        public string LogsDirectory
        {
            get
            {
                return logsDirectory;
            }
            set
            {
                if (value == logsDirectory) return;
                logsDirectory = value;
                OnPropertyChanged();
            }
        }

        public ComposedServiceWatcher ServiceWatcher
        {
            get
            {
                return octopusServiceWatcher;
            }
            set
            {
                // Equals covers null on either side, so assigning the same watcher twice raises no
                // notification.
                if (Equals(value, octopusServiceWatcher)) return;
                octopusServiceWatcher = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read-only so bindings keep the same collection instance; Reload clears and refills it
        /// rather than replacing it.
        /// </summary>
        public ObservableCollection<Uri> ListenPrefixes
        {
            get { return listenPrefixes; }
        }

        public string ProxyStatus
        {
            get { return proxyStatus; }
            set
            {
                if (value == proxyStatus) return;
                proxyStatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by Reload and also read there to build ProxyStatus; it raises no change
        /// notification.
        /// </summary>
        public IProxyConfiguration ProxyConfiguration { get; set; }

        public bool HasLicenseConfigured
        {
            get { return hasLicenseConfigured; }
            set
            {
                if (value == hasLicenseConfigured) return;
                hasLicenseConfigured = value;
                OnPropertyChanged();
                // ShowLicenseNotConfiguredError is computed from this value, so bindings must be
                // told it may have changed too.
                OnPropertyChanged(nameof(ShowLicenseNotConfiguredError));
            }
        }

        public string LicenseCheckError
        {
            get { return licenseCheckError; }
            set
            {
                if (value == licenseCheckError) return;
                licenseCheckError = value;
                OnPropertyChanged();
                // Both computed flags below depend on this text, so each is notified alongside it.
                OnPropertyChanged(nameof(HasDatabaseConnectionErrorFromLicenseCheck));
                OnPropertyChanged(nameof(ShowLicenseNotConfiguredError));
            }
        }

        public bool IsCheckingLicense
        {
            get { return isCheckingLicense; }
            set
            {
                if (value == isCheckingLicense) return;
                isCheckingLicense = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowLicenseNotConfiguredError));
            }
        }

        public bool HasDatabaseConnectionErrorFromLicenseCheck
        {
            // True for any non-empty message from a failed check, whether the failure came from
            // SQL or anything else.
            get { return !string.IsNullOrEmpty(LicenseCheckError); }
        }

        public bool ShowLicenseNotConfiguredError
        {
            // Shows the "no license" warning only once a check has finished without error and
            // found no record, so it stays hidden while a check is running or after it failed.
            get { return !HasLicenseConfigured && !HasDatabaseConnectionErrorFromLicenseCheck && !IsCheckingLicense; }
        }

        public void Load(ApplicationInstanceRecord applicationInstance)
        {
            InstanceName = applicationInstance.InstanceName;
            // The path is set before Reload because LoadConfiguration reads it.
            ConfigurationFilePath = applicationInstance.ConfigurationFilePath;
            Reload(applicationInstance);
        }

        void Reload(ApplicationInstanceRecord applicationInstance)
        {
            var config = LoadConfiguration();

            // Only the connection string is shown to the builder; its server, catalog and
            // integrated security flag become the short summary text.
            var storageConfiguration = new CalvaDorStorageConfiguration(config);
            DatabaseSummary = "Octopus Deploy data is stored in SQL Server.";
            DatabaseConnectionString = storageConfiguration.ExternalDatabaseConnectionString;
            var builder = new SqlConnectionStringBuilder(storageConfiguration.ExternalDatabaseConnectionString);
            DatabaseConnectionInfo = "Server=" + builder.DataSource + "; Database=" + builder.InitialCatalog + "; Integrated Security=" + builder.IntegratedSecurity;

            var nodeWebPortalConfigurationStore = new NodeWebPortalConfigurationStore(config);
            ListenPrefixes.Clear();
            // Blank entries are dropped because constructing a Uri from them would throw.
            ListenPrefixes.AddRange(nodeWebPortalConfigurationStore.GetListenPrefixes()
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => new Uri(u)));

            // With no prefixes the previous NodeServerConfigurationUri is left unchanged.
            if (ListenPrefixes.Count > 0)
            {
                var uri = ListenPrefixes.First();
                var configPageUri = "/#/configuration/nodes/serverSettings";
                if (uri.ToString().EndsWith("/"))
                    configPageUri = "#/configuration/nodes/serverSettings";
                NodeServerConfigurationUri = ListenPrefixes.First().AbsoluteUri + configPageUri;
            }

            var homeConfiguration = new HomeConfiguration(ApplicationName.Server, config, selector);
            HomeDirectory = homeConfiguration.HomeDirectory;
            ForceSsl = nodeWebPortalConfigurationStore.GetForceSSL();

            // Built from the home configuration so the logs directory is resolved against the home
            // directory just read.
            var loggingConfiguration = new LoggingConfiguration(homeConfiguration);
            LogsDirectory = loggingConfiguration.LogsDirectory;

            ProxyConfiguration = new ProxyConfiguration(config);
            ProxyStatus = BuildProxyStatus(ProxyConfiguration);
            // Fire and forget ... there is no need for us to wait for this to complete.
            _ = CheckLicenseExists(CancellationToken.None).ConfigureAwait(false);

            // The old watcher is disposed before a new one is made for this instance's name and
            // executable path.
            if (octopusServiceWatcher != null) octopusServiceWatcher.Dispose();
            ServiceWatcher = new ComposedServiceWatcher(new[] {new ServiceWatcher(ApplicationName.Server, applicationInstance.InstanceName, CommandLine.PathToCalvaDorExe())});
        }

        /// <summary>
        /// Checks run in order: disabled, then custom proxy, else default; a default proxy with a
        /// username such as "svc" gets " with custom credentials" appended.
        /// </summary>
        static string BuildProxyStatus(IProxyConfiguration config)
        {
            if (config.ProxyDisabled())
                return "Octopus is not using a proxy server";
            if (config.UsingCustomProxy())
                return "Octopus is using a custom proxy server";
            return "Octopus is using the default proxy server" + (string.IsNullOrWhiteSpace(config.CustomProxyUsername) ? "" : " with custom credentials");
        }

        /// <summary>
        /// Returns a new store over the current file on every call, so callers always see what is
        /// on disk now.
        /// </summary>
        IWritableKeyValueStore LoadConfiguration()
        {
            return new XmlFileKeyValueStore(fileSystem, ConfigurationFilePath);
        }

        /// <summary>
        /// Rereads the configuration file each time and returns the master key bytes as Base64
        /// text.
        /// </summary>
        public string GetMasterKey()
        {
            var config = LoadConfiguration();
            var storageConfiguration = new CalvaDorStorageConfiguration(config);
            return Convert.ToBase64String(storageConfiguration.MasterKey);
        }

        /// <summary>
        /// Clears the previous result first so the UI shows a check in progress and hides the "no
        /// license" warning until this check finishes.
        /// </summary>
        private async Task CheckLicenseExists(CancellationToken cancellationToken)
        {
            LicenseCheckError = null;
            HasLicenseConfigured = false;
            IsCheckingLicense = true;

            if (string.IsNullOrWhiteSpace(DatabaseConnectionString))
            {
                IsCheckingLicense = false;
                // No database configured yet
                return;
            }

            try
            {
                // A 5 second connect timeout bounds how long an unreachable server keeps
                // IsCheckingLicense true.
                var builderWithTimeout = new SqlConnectionStringBuilder(DatabaseConnectionString)
                {
                    ConnectTimeout = 5
                };
                var connectionStringWithTimeout = builderWithTimeout.ConnectionString;

                // The blocking SQL query runs on a thread pool thread; the token passed here only
                // stops a task that has not started yet.
                var count = await Task.Run(() =>
                {
                    var logger = Log.Logger;
                    var sqlConnectionStringProvider = new SqlConnectionStringProvider(connectionStringWithTimeout);
                    var sqlServerManager = new SqlServerManager(sqlConnectionStringProvider, logger);

                    return sqlServerManager.ExecuteScalar<int>(
                        "SELECT COUNT(1) FROM Configuration WHERE Id = @id",
                        new Dictionary<string, object> { { "id", License.CurrentId } });
                }, cancellationToken);

                // Any row whose Id equals License.CurrentId counts as a configured license.
                HasLicenseConfigured = count > 0;
            }
            catch (SqlException e)
            {
                // Connection and query failures get their own message; the general catch below
                // handles every other exception.
                Log.Warning(e, "Unable to connect to database to check license for instance {Instance}", InstanceName);
                LicenseCheckError = "Could not connect to database: " + e.Message;
            }
            catch (Exception e)
            {
                Log.Warning(e, "Unable to check if license exists in database for instance {Instance}", InstanceName);
                LicenseCheckError = "Error checking license: " + e.Message;
            }
            finally
            {
                // Runs after success and after both catch paths, so the in-progress flag cannot
                // stay set once the query has been attempted.
                IsCheckingLicense = false;
            }
        }
    }
}
