/*
 * Restores a backup of a legacy document database and migrates its data into the destination
 * document store, returning how many entities were imported. ImportFromBackup first sets up lazy
 * access to a decryption certificate, then runs the create, restore, prepare and migrate steps in
 * a fixed order. The maps and sets below are instance fields compared case-insensitively, so every
 * step of one import shares them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Autofac;
using Octopus.Platform.Data;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Triggers;
using Octopus.Platform.Deployment.Triggers.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents;
using Octopus.Platform.Documents.Configuration.Machines;
using Octopus.Platform.Documents.Configuration.TeamCity;
using Octopus.Platform.Documents.Model.Communications;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Feed;
using Octopus.Platform.Documents.Model.Machines;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Triggers;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Extensibility;
using Octopus.Platform.Extensions.Templates.NuGet;
using Octopus.Platform.IncrementingIds;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Security.Roles;
using Octopus.Platform.Util;
using Octopus.Shared;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Client.Embedded;
using Raven.Client.Extensions;
using Raven.Imports.Newtonsoft.Json;
using Raven.Json.Linq;
using Raven.Smuggler;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        const string LegacyVariableSetId = "libraryvariablesets-legacy";
        /// <summary>
        /// Built from the constant above, so this evaluates to
        /// "variablesets-libraryvariablesets-legacy-snapshot1".
        /// </summary>
        const string LegacyVariableSetSnapshotId = "variablesets-" + LegacyVariableSetId + "-snapshot1";
        readonly IOctopusFileSystem fileSystem;
        readonly ILog log;
        readonly IDocumentStore destinationStore;
        readonly IMasterKeyEncryption encryption;
        readonly IActivityLogStorage logStorage;
        readonly ICommunicationsConfiguration commsConfiguration;
        readonly List<Action> disposables = new List<Action>();
        /// <summary>
        /// OrdinalIgnoreCase means two keys differing only in letter case resolve to the same
        /// entry; the three collections that follow use the same comparer.
        /// </summary>
        readonly Dictionary<string, DocumentReference> identityMap =
            new Dictionary<string, DocumentReference>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> sqlMachineIdsToNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> projectGroupsByProjectId =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> allProjectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        EmbeddableDocumentStore sourceStore;
        /// <summary>
        /// Returned as the result of ImportFromBackup.
        /// </summary>
        int totalImportedEntities = 0;
        Lazy<X509Certificate2> deploymentManagerEncryptionCertificate;
        bool hasSqlDatabases = false;

        public LegacyOctopusImporter(
            IOctopusFileSystem fileSystem,
            ILog log,
            IDocumentStore destinationStore,
            IMasterKeyEncryption encryption,
            IActivityLogStorage logStorage,
            ICommunicationsConfiguration commsConfiguration)
        {
            this.fileSystem = fileSystem;
            this.log = log;
            this.destinationStore = destinationStore;
            this.encryption = encryption;
            this.logStorage = logStorage;
            this.commsConfiguration = commsConfiguration;
        }

        public int ImportFromBackup(string ravenDbBackupFilePath, int? tentaclePort, string upnSuffix, X509Certificate2 deploymentManagerCertificate = null)
        {
            // Wrapping both cases in Lazy means the machine certificate store is opened only if
            // some step reads Value. A certificate passed in by the caller takes precedence over
            // the store lookup.
            if (deploymentManagerCertificate != null)
                this.deploymentManagerEncryptionCertificate = new Lazy<X509Certificate2>(() => deploymentManagerCertificate);
            else
                this.deploymentManagerEncryptionCertificate = new Lazy<X509Certificate2>(() => LoadDeploymentManagerCertificate());

            // The restore targets the freshly created empty database, and the migration runs only
            // after the readiness step, so the order of these four calls matters.
            CreateAnEmptyRavenDatabase();
            ImportTheRavenBackup(ravenDbBackupFilePath);
            MakeSureEverythingIsReadyToBeMigrated();
            DoTheMigration(tentaclePort, upnSuffix);

            return totalImportedEntities;
        }

        X509Certificate2 LoadDeploymentManagerCertificate()
        {
            // Opens a custom-named certificate store under LocalMachine rather than one of the
            // standard stores.
            var store = new X509Store("Red Gate Deployment Manager", StoreLocation.LocalMachine);

            store.Open(OpenFlags.ReadOnly);
            // The subject must match the distinguished name exactly, and validOnly false means
            // expired or untrusted certificates still match.
            var certs = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=Red Gate Deployment Manager database encryption", false);

            if (certs.Count > 0)
            {
                // If several certificates match, only the first in the collection is used.
                return certs[0];
            }

            // With Lazy's default thread-safety mode this exception is cached, so every later read
            // of Value rethrows it without searching the store again.
            throw new Exception("Could not find the Red Gate Deployment Manager encryption certificate.");
        }
    }
}
