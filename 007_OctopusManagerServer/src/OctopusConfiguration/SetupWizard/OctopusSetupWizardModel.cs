/*
 * Holds the setup wizard's answers as bindable properties, checks the chosen SQL Server through an
 * ISqlServerConfigurer, and turns the answers into server command invocations built with
 * CliBuilder. Subclasses set the order of those commands in GenerateScript and reuse the protected
 * builders here. The SQL test methods report failures through StorageError instead of throwing.
 * Because the Database rule set fails while StorageError holds a message, a failed connection test
 * keeps that page from passing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// What the setup wizards gather for one instance (home folder, service account, database,
    /// licence, master key, web portal, administrator, ports) and the server commands that set the
    /// instance up from it. Each page validates the rule set named like its header.
    /// </summary>
    public abstract class OctopusSetupWizardModel : ViewModel, IScriptableViewModel
    {
        string homeDirectory;
        /// <summary>
        /// Starts empty rather than null, because the initial script encodes this value with
        /// Encoding.UTF8.GetBytes, which throws on null.
        /// </summary>
        string licenseKey = string.Empty;
        bool isFreeLicense;
        bool useCustomServiceAccount;
        string customServiceAccountUser;
        string customServiceAccountPassword;
        string storageError;
        string masterKey;
        string webListenPrefix = "http://localhost:80/";
        int commsListenPort = 10943;
        int grpcListenPort = 8443;
        string adminUsername = "admin";
        string adminEmail;
        string adminPassword;

        protected OctopusSetupWizardModel(SqlServerExpressConfigurer sqlConfiguration, string instanceName)
        {
            SqlConfiguration = sqlConfiguration;
            InstanceName = instanceName;
            // The default home is a CalvaDor folder at the root of the system drive, for example
            // C:\CalvaDor. If no root comes back, C:\ is used.
            homeDirectory = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "CalvaDor");
            // Built once per model, with each page choosing the rule set it validates by name.
            Validator = CreateValidator();
        }

        public string InstanceName { get; }
        public ISqlServerConfigurer SqlConfiguration { get; }
        public virtual bool AddToCluster => false;
        public bool DatabaseShouldBeCreated { get; private set; }
        public string ConfirmedSystemDatabaseGrant { get; set; } = string.Empty;

        public string HomeDirectory { get => homeDirectory; set { homeDirectory = value; OnPropertyChanged(); } }
        public string LicenseKey { get => licenseKey; set { licenseKey = value; OnPropertyChanged(); } }

        /// <summary>
        /// Recorded only: the licence rules stay in force, and no script step skips the server's
        /// licence check.
        /// </summary>
        public bool IsFreeLicense { get => isFreeLicense; set { isFreeLicense = value; OnPropertyChanged(); } }

        public bool UseCustomServiceAccount { get => useCustomServiceAccount; set { useCustomServiceAccount = value; OnPropertyChanged(); } }
        public string CustomServiceAccountUser { get => customServiceAccountUser; set { customServiceAccountUser = value; OnPropertyChanged(); } }
        public string CustomServiceAccountPassword { get => customServiceAccountPassword; set { customServiceAccountPassword = value; OnPropertyChanged(); } }
        public string StorageError { get => storageError; set { storageError = value; OnPropertyChanged(); } }
        public string MasterKey { get => masterKey; set { masterKey = value; OnPropertyChanged(); } }
        public string WebListenPrefix { get => webListenPrefix; set { webListenPrefix = value; OnPropertyChanged(); } }
        public int CommsListenPort { get => commsListenPort; set { commsListenPort = value; OnPropertyChanged(); } }
        public int GrpcListenPort { get => grpcListenPort; set { grpcListenPort = value; OnPropertyChanged(); } }
        public string AdminUsername { get => adminUsername; set { adminUsername = value; OnPropertyChanged(); } }
        public string AdminEmail { get => adminEmail; set { adminEmail = value; OnPropertyChanged(); } }
        public string AdminPassword { get => adminPassword; set { adminPassword = value; OnPropertyChanged(); } }

        /// <summary>
        /// The account named in the database grant. It is the custom user when one is chosen,
        /// otherwise LocalSystemAccountName.
        /// </summary>
        protected string ServiceAccountName => UseCustomServiceAccount ? CustomServiceAccountUser : SqlServerExpressConfigurer.LocalSystemAccountName;

        /// <summary>
        /// Connects to the server; a database that does not exist yet is marked to be created,
        /// otherwise the database itself must open. A failure lands in StorageError.
        /// </summary>
        public void TestSqlConnection()
        {
            // Both values are reset first, so the result of an earlier test never lingers.
            StorageError = null;
            DatabaseShouldBeCreated = false;
            try
            {
                // The connection through master is tried first, so server and login errors are
                // reported before anything about the database itself.
                SqlConfiguration.TestConnectionForCreation();
                if (SqlConfiguration.DatabaseExists())
                    SqlConfiguration.TestConnection();
                else
                    DatabaseShouldBeCreated = true;
            }
            catch (Exception ex)
            {
                StorageError = ex.Message;
            }
        }

        /// <summary>
        /// A node joining a cluster needs the cluster's database, and room under the licence's node
        /// limit.
        /// </summary>
        public void TestOctopusSqlConnection()
        {
            try
            {
                SqlConfiguration.TestExistingOctopusConnection();
                // The node check reads the node table, so it runs only after
                // TestExistingOctopusConnection has confirmed the table exists.
                if (!SqlConfiguration.NewInstallIsWithinExistingLicenseAllowedNodes())
                    StorageError = "The licence of this cluster does not allow another node.";
            }
            catch (Exception ex)
            {
                StorageError = ex.Message;
            }
        }

        public void CreateDatabase()
        {
            try
            {
                SqlConfiguration.CreateDatabase();
                // Cleared only on success, so after a failed creation the database stays marked to
                // be created and its error sits in StorageError.
                DatabaseShouldBeCreated = false;
            }
            catch (Exception ex)
            {
                StorageError = ex.Message;
            }
        }

        /// <summary>
        /// Unlike the other SQL methods here, this one lets exceptions reach the caller.
        /// </summary>
        public void ClearCalvaDorNodes()
        {
            SqlConfiguration.ClearCalvaDorNodes();
        }

        public abstract IEnumerable<CommandLineInvocation> GenerateScript();

        /// <summary>
        /// A failed setup removes the service and the instance it created; the database stays.
        /// </summary>
        public virtual IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            var exe = CommandLine.PathToCalvaDorExe();
            // Stop and uninstall go together in one service command, which runs before the
            // instance is deleted.
            yield return CliBuilder.ForTool(exe, "service", InstanceName).Flag("stop").Flag("uninstall").Build();
            yield return CliBuilder.ForTool(exe, "delete-instance", InstanceName).Build();
        }

        protected CommandLineInvocation CreateInstance(string exe)
        {
            // The config file sits in the home folder and is named after the instance, for example
            // C:\CalvaDor\Default.config for instance "Default".
            return CliBuilder.ForTool(exe, "create-instance", InstanceName)
                .Argument("config", Path.Combine(HomeDirectory, InstanceName + ".config"))
                .Argument("home", HomeDirectory)
                .Build();
        }

        protected CommandLineInvocation Database(string exe, bool withMasterKey)
        {
            // The connection string comes from the same configurer, so it carries the login and
            // password whenever SQL authentication is chosen.
            var builder = CliBuilder.ForTool(exe, "database", InstanceName)
                .Argument("connectionString", SqlConfiguration.ConnectionStringProvider.GetConnectionString())
                .Flag("create")
                .Argument("grant", ServiceAccountName);
            // A blank key is left out, and the database command then runs without one.
            if (withMasterKey && !string.IsNullOrWhiteSpace(MasterKey))
                builder = builder.Argument("masterKey", MasterKey);
            return builder.Build();
        }

        protected CommandLineInvocation Configure(string exe)
        {
            return CliBuilder.ForTool(exe, "configure", InstanceName)
                .Argument("home", HomeDirectory)
                .Argument("webListenPrefixes", WebListenPrefix)
                .Argument("commsListenPort", CommsListenPort)
                .Argument("grpcListenPort", GrpcListenPort)
                .Build();
        }

        protected CommandLineInvocation InstallService(string exe)
        {
            var builder = CliBuilder.ForTool(exe, "service", InstanceName).Flag("install").Flag("reconfigure").Flag("start");
            // Without a custom account, no username or password is passed to the service command.
            if (UseCustomServiceAccount)
                builder = builder.Argument("username", CustomServiceAccountUser).Argument("password", CustomServiceAccountPassword);
            return builder.Build();
        }

        IValidator CreateValidator()
        {
            var validator = new InlineValidator<OctopusSetupWizardModel>();
            validator.RuleSet("License", () =>
            {
                validator.RuleFor(m => m.LicenseKey).NotEmpty().WithMessage("Please paste your license key");
                // Each licence rule runs only for a non-blank key, so an empty key shows just the
                // paste message. ValidateLicense runs separately for every rule.
                validator.RuleFor(m => m.LicenseKey).Must(k => !LicenseConfigurationConstants.ValidateLicense(k).IsOldLicense).When(m => !string.IsNullOrWhiteSpace(m.LicenseKey)).WithMessage(LicenseConfigurationConstants.OldLicenseValidationMessage);
                validator.RuleFor(m => m.LicenseKey).Must(k => !LicenseConfigurationConstants.ValidateLicense(k).IsExpiredLicense).When(m => !string.IsNullOrWhiteSpace(m.LicenseKey)).WithMessage(LicenseConfigurationConstants.ExpiredLicenseValidationMessage);
                // The message calls ValidateLicense once more to append the licence error text.
                validator.RuleFor(m => m.LicenseKey).Must(k => !LicenseConfigurationConstants.ValidateLicense(k).IsGarbageLicense).When(m => !string.IsNullOrWhiteSpace(m.LicenseKey)).WithMessage(m => LicenseConfigurationConstants.GarbageLicenseValidationMessage + " Error: " + LicenseConfigurationConstants.ValidateLicense(m.LicenseKey).LicenseError);
            });
            validator.RuleSet("Home", () =>
                validator.RuleFor(m => m.HomeDirectory).NotEmpty().Must(Path.IsPathRooted).WithMessage("Please choose a full path for the home directory"));
            validator.RuleSet("Service Account", () =>
                validator.RuleFor(m => m.CustomServiceAccountUser).NotEmpty().When(m => m.UseCustomServiceAccount).WithMessage("Please choose the account the service runs as"));
            validator.RuleSet("Database", () =>
            {
                validator.RuleFor(m => m.SqlConfiguration.ServerName).NotEmpty().WithMessage("Please choose a SQL Server");
                validator.RuleFor(m => m.SqlConfiguration.Database).NotEmpty().WithMessage("Please choose a database");
                // Passes only while StorageError is empty, so a failed connection test blocks the
                // Database page.
                validator.RuleFor(m => m.StorageError).Empty().WithMessage(m => "Could not connect to the database: " + m.StorageError);
            });
            // With a blank key and no cluster join, the rule is skipped. A node joining a cluster
            // must always supply a valid key.
            validator.RuleSet("Master Key", () =>
                validator.RuleFor(m => m.MasterKey).Must(BeAMasterKey).When(m => !string.IsNullOrWhiteSpace(m.MasterKey) || m.AddToCluster).WithMessage("The master key is the 24 characters (Base64) of an existing instance's key"));
            validator.RuleSet("Web Portal", () =>
                validator.RuleFor(m => m.WebListenPrefix).Must(p => Uri.TryCreate(p, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https")).WithMessage("Please enter an address such as http://localhost:80/"));
            validator.RuleSet("Authentication", () =>
            {
                validator.RuleFor(m => m.AdminUsername).NotEmpty().WithMessage("Please enter the administrator's user name");
                // Email is optional; only a non-blank address is checked for form.
                validator.RuleFor(m => m.AdminEmail).EmailAddress().When(m => !string.IsNullOrWhiteSpace(m.AdminEmail)).WithMessage("Please enter a valid email address");
                validator.RuleFor(m => m.AdminPassword).NotEmpty().MinimumLength(8).WithMessage("Please enter a password of at least 8 characters");
            });
            validator.RuleSet("Ports", () =>
            {
                validator.RuleFor(m => m.CommsListenPort).InclusiveBetween(1, 65535).WithMessage("Please enter a port between 1 and 65535");
                validator.RuleFor(m => m.GrpcListenPort).InclusiveBetween(1, 65535).WithMessage("Please enter a port between 1 and 65535");
            });
            return validator;
        }

        /// <summary>
        /// A valid key decodes from Base64 to exactly 16 bytes, which takes 24 Base64 characters.
        /// Text that is not Base64 returns false instead of throwing.
        /// </summary>
        static bool BeAMasterKey(string key)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(key) && Convert.FromBase64String(key).Length == 16;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
