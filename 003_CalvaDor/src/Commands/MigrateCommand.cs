/*
 * Imports an Octopus 1.6 or Deployment Manager backup into a CalvaDor instance's storage from the
 * command line. The constructor registers options whose callbacks fill the mutable fields. Start
 * then resolves and checks the backup path and asks the operator to confirm a backup unless told
 * not to. It also settles the UPN suffix against the configured authentication mode, and only
 * after every check passes does it start storage, initialize the store and run the importer.
 * Dependencies are lazy, so a failed check leaves the storage engine uncreated, and Stop shuts
 * storage down only if it was created.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Octopus.Platform.Configuration;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Util;
using CalvaDor.Legacy;
using CalvaDor.Storage;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace CalvaDor.Commands
{
    public class MigrateCommand : AbstractStandardCommand
    {
        readonly Lazy<IStorageEngine> storage;
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<ILegacyOctopusImporter> importer;
        readonly Lazy<IOctopusFileSystem> fileSystem;
        readonly Lazy<IWebPortalConfiguration> webConfiguration;
        readonly ILog log;

        /// <summary>
        /// These are filled by the option callbacks during argument parsing, before Start reads
        /// them; Start may also fill upnSuffix from the current domain.
        /// </summary>
        string backup;
        int? tentaclePort;
        bool noPrompt;
        string upnSuffix;
        X509Certificate2 deploymentManagerCertificate;

        public MigrateCommand(
            Lazy<IStorageEngine> storage,
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<ILegacyOctopusImporter> importer,
            IApplicationInstanceSelector selector,
            Lazy<IOctopusFileSystem> fileSystem,
            Lazy<IWebPortalConfiguration> webConfiguration,
            ILog log)
            : base(selector)
        {
            this.storage = storage;
            this.storeInitializer = storeInitializer;
            this.importer = importer;
            this.fileSystem = fileSystem;
            this.webConfiguration = webConfiguration;
            this.log = log;

            Options.Add("b|backup=", "Octopus 1.6 or Deployment Manager backup file", v => backup = v);
            Options.Add<int>("t|tentacle-port=", "Switch machines to use a different port, to support side-by-side Tentacles", v => tentaclePort = v);
            Options.Add("u|upn-suffix=", "If Active Directory authentication is used, set the UPN suffix (e.g. email domain) that identifies the 1.6 user accounts", v => upnSuffix = v);
            Options.Add("n|no-prompt", "Don't prompt the user with a reminder to back up the target instance", v => noPrompt = true);
            // The certificate file is loaded as soon as the option is parsed, so an unreadable
            // file fails during parsing rather than partway through the import.
            Options.Add("c|cert=", "Deployment Manager encryption certificate (.pfx)", LoadDeploymentManagerCertificate);
        }

        void LoadDeploymentManagerCertificate(string file)
        {
            deploymentManagerCertificate = new X509Certificate2(file);
        }

        protected override void Start()
        {
            base.Start();

            // The path is made absolute before the existence check, so the log line and the
            // exception both carry the full path.
            if (string.IsNullOrWhiteSpace(backup)) throw new ArgumentException("Please specify an Octopus 1.6 or Deployment Manager backup file to migrate from with the -b parameter. E.g., -b myfile.octobak");
            var backupFile = fileSystem.Value.GetFullPath(backup);
            if (!fileSystem.Value.FileExists(backupFile)) throw new FileNotFoundException("The backup file does not exist", backupFile);

            if (!noPrompt)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write("If the migration process fails, it may be necessary to restore the target CalvaDor instance from backup.");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write(" Ensure you have a current Octopus backup, and have backed up the Master Key.");
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write(" Type 'yes' to confirm: ");
                Console.ResetColor();
                var confirmation = Console.ReadLine();
                // The answer is trimmed and lower-cased, so " YES " is accepted; end of input,
                // where ReadLine returns null, counts as a refusal.
                if (confirmation == null || confirmation.ToLowerInvariant().Trim() != "yes") throw new ArgumentException("Confirmation of a current backup was not received; the import will not be executed.");
            }
            else
            {
                log.Verbose("Backup reminder skipped.");
            }

            if (webConfiguration.Value.AuthenticationMode == AuthenticationMode.ActiveDirectory)
            {
                if (string.IsNullOrWhiteSpace(upnSuffix))
                {
                    // With AD authentication and no suffix given, the suffix is the connected
                    // server's name minus everything up to the first dot, e.g. "dc01.corp.example"
                    // becomes "corp.example"; a blank name or one without a dot is rejected.
                    var connectedServer = new PrincipalContext(ContextType.Domain).ConnectedServer;
                    if (string.IsNullOrWhiteSpace(connectedServer) || !connectedServer.Contains(".")) throw new ArgumentException("Unable to determine the domain name from server name: " + connectedServer);
                    upnSuffix = connectedServer.Trim().Substring(connectedServer.IndexOf('.') + 1).ToLowerInvariant();
                    log.VerboseFormat("UPN suffix '{0}' derived from the current domain", upnSuffix);
                }

                log.InfoFormat("Active Directory authentication is enabled. Existing users will be migrated with the '{0}' UPN suffix, e.g. user 'alice' will be migrated as 'alice@{0}'. It is not necessary to specify the full username for authentication purposes.", upnSuffix);
            }
            else if (!string.IsNullOrWhiteSpace(upnSuffix))
            {
                // A suffix only applies to AD accounts, so supplying one under any other
                // authentication mode is an error rather than being silently ignored.
                throw new ArgumentException("A UPN suffix may only be specified if the server is configured to use Active Directory authentication; please either enable AD authentication on the server, or omit the --upn-suffix argument.");
            }

            log.Info("Migrating data from backup: " + backupFile);
            log.Info("Opening the destination RavenDB database...");
            // Storage is started before the store is initialized and the import runs, with a
            // three-second pause between starting and initializing.
            storage.Value.Start();
            Thread.Sleep(3000);
            storeInitializer.Value.Initialize();
            // A blank suffix reaches the importer as null, and the certificate is null when no -c
            // option was given.
            var count = importer.Value.ImportFromBackup(backupFile, tentaclePort, string.IsNullOrWhiteSpace(upnSuffix) ? null : upnSuffix, deploymentManagerCertificate);
            log.InfoFormat("The migration is complete, {0} entities from the source data were imported.", count);
        }

        protected override void Stop()
        {
            base.Stop();

            // Checking IsValueCreated avoids constructing the storage engine just to stop it when
            // Start failed before reaching storage.
            if (storage.IsValueCreated)
            {
                storage.Value.Stop();
            }
        }
    }
}
