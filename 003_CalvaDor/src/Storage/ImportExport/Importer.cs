/*
 * Restores a backup package into the embedded RavenDB instance. Import opens the package read-only
 * and reads it in a fixed order: server configuration, then activity logs in either the per-file
 * or the combined form, then the database export. Log parts and the database export are decrypted
 * with the injected master key encryption. VerifyKey opens the same package separately to check a
 * candidate key before an import. Log file names from the package are resolved through
 * GetLogFilePath, so each restored log must land inside the configured activity log directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security.MasterKey;
using Raven.Abstractions.Data;
using Raven.Abstractions.Smuggler;
using Raven.Client.Embedded;
using Raven.Database.Smuggler;
using Raven.Smuggler;

namespace CalvaDor.Storage.ImportExport
{
    /// <summary>
    /// Restores what the package holds through the injected file system, configuration and storage
    /// engine; the instance keeps no state between calls beyond these dependencies.
    /// </summary>
    public class Importer : IImporter
    {
        readonly ILog log = Octopus.Platform.Diagnostics.Log.Octopus();
        readonly IOctopusFileSystem fileSystem;
        readonly ICalvaDorStorageConfiguration octopusConfiguration;
        readonly ICommunicationsConfiguration communicationsConfiguration;
        readonly IStorageEngine storageEngine;
        readonly IMasterKeyEncryption encryption;

        public Importer(IOctopusFileSystem fileSystem, ICalvaDorStorageConfiguration octopusConfiguration, ICommunicationsConfiguration communicationsConfiguration, IStorageEngine storageEngine, IMasterKeyEncryption encryption)
        {
            this.fileSystem = fileSystem;
            this.octopusConfiguration = octopusConfiguration;
            this.communicationsConfiguration = communicationsConfiguration;
            this.storageEngine = storageEngine;
            this.encryption = encryption;
        }

        public async Task Import(string backupPath)
        {
            // Only embedded storage is restored, so an externally managed database is refused
            // before the package is even opened.
            if (octopusConfiguration.StorageMode != StorageMode.Embedded)
                throw new InvalidOperationException("Cannot perform a restore of an externally managed database.");
            
            // Address of the embedded database's HTTP listener, used only when the import cannot
            // go straight into the in-process database.
            var url = "http://" + octopusConfiguration.EmbeddedDatabaseListenHostname + ":" + octopusConfiguration.EmbeddedDatabaseListenPort;
            using (var backupStream = fileSystem.OpenFile(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var package = global::System.IO.Packaging.Package.Open(backupStream, FileMode.Open, FileAccess.Read))
            {
                ReadConfiguration(package);
                ReadLegacyActivityLogs(package);
                ReadNewActivityLogs(package);
                // Awaited inside the using blocks so the package and its streams stay open until
                // the database import has finished reading them.
                await ReadSmugglerFile(package, url);
            }
        }

        /// <summary>
        /// Returns true when the key decrypts the check part to exactly CheckMessage, false when
        /// the text differs or decryption raises a CryptographicException. A package without the
        /// check part is accepted for any key.
        /// </summary>
        public bool VerifyKey(string backupPath, byte[] key)
        {
            using (var backupStream = fileSystem.OpenFile(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var package = global::System.IO.Packaging.Package.Open(backupStream, FileMode.Open, FileAccess.Read))
            {
                var checkFileUri = new Uri(ImportExportConstants.CheckFileUri, UriKind.Relative);
                if (!package.PartExists(checkFileUri))
                    return true;
                
                var part = package.GetPart(checkFileUri);
                // Decrypts with the supplied key rather than the injected encryption, since the
                // point is to test a key that is not yet configured.
                using(var stream = MasterKeyEncryption.ReadAsPlaintext(key, part.GetStream()))
                try
                {
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var text = reader.ReadToEnd();
                        return text == ImportExportConstants.CheckMessage;
                    }
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    return false;
                }
            }
        }

        void ReadConfiguration(Package package)
        {
            // The configuration part is optional; without it the communications configuration is
            // left as it is.
            var serverConfigUri = new Uri(ImportExportConstants.CalvaDorConfigFileUri, UriKind.Relative);
            if (!package.PartExists(serverConfigUri))
                return;
            
            var part = package.GetPart(serverConfigUri);
            using (var stream = part.GetStream())
            {
                var source = new XmlStreamReadOnlyKeyValueStore(stream);
                // Only this one key is taken from the stored server configuration; it is logged
                // and saved into the communications configuration.
                var squid = source.Get("Octopus.Communications.Squid");
                log.Info("Setting SQUID: " + squid);
                communicationsConfiguration.Squid = squid;
                communicationsConfiguration.Save();
            }
        }

        /// <summary>
        /// Restores the per-file log layout. The manifest part names one log per line; each name
        /// maps to a part under the log prefix, which is decrypted and copied to a file of the same
        /// name in the log directory. FileMode.Create overwrites an existing log of that name.
        /// </summary>
        void ReadLegacyActivityLogs(Package package)
        {
            var manifestUri = new Uri(ImportExportConstants.LogsManifestFilePartUri, UriKind.Relative);
            if (!package.PartExists(manifestUri))
                return;
            
            log.Info("Reading the list of activity logs...");
            string[] taskLogs;
            
            var manifestPart = package.GetPart(manifestUri);
            using (var reader = new StreamReader(manifestPart.GetStream()))
            {
                // Splits on Environment.NewLine and drops empty entries, so a trailing newline or
                // blank lines add no names.
                taskLogs = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }

            log.InfoFormat("{0} logs will be restored", taskLogs.Length);
            var logDirectory = octopusConfiguration.ActivityLogDirectory;
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            foreach (var task in taskLogs)
            {
                var taskhLogUri = new Uri(ImportExportConstants.LogFilePartUriPrefix + "/" + task, UriKind.Relative);
                // GetPart throws if the manifest names a log whose part is absent, which stops the
                // import before the database is restored.
                var taskLogPart = package.GetPart(taskhLogUri);
                var fullLogPath = GetLogFilePath(logDirectory, task);
                using(var stream = encryption.ReadAsPlaintext(taskLogPart.GetStream()))
                using(var writeStream = fileSystem.OpenFile(fullLogPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    stream.CopyTo(writeStream);
            }
            log.Info("Activity logs imported successfully.");
        }

        /// <summary>
        /// Restores the combined log layout: one encrypted, gzip-compressed text stream in which a
        /// line "%%name%%" starts a new file named name and the lines after it belong to that file.
        /// </summary>
        void ReadNewActivityLogs(Package package)
        {
            var completeLogsUri = new Uri(ImportExportConstants.CombinedLogsFilePartUri, UriKind.Relative);
            if (!package.PartExists(completeLogsUri))
                return;

            var logDirectory = octopusConfiguration.ActivityLogDirectory;
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            log.Info("Reading the activity logs...");
            int taskLogsCount = 0;
            var completeLogsPart = package.GetPart(completeLogsUri);
            using (var stream = encryption.ReadAsPlaintext(completeLogsPart.GetStream()))
            using (var gzipStream = new GZipStream(stream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzipStream))
            {
                StreamWriter currentFile = null;
                
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Length > 4 rejects "%%%%" and overlapping forms such as "%%%", which would
                    // yield an empty or invalid name. Lines before the first header and
                    // whitespace-only lines are not written.
                    if (line.StartsWith("%%") && line.EndsWith("%%") && line.Length > 4)
                    {
                        // The previous file is closed only once a new header arrives, so the count
                        // covers finished files; progress is logged every 100 files.
                        if (currentFile != null)
                        {
                            currentFile.Flush();
                            currentFile.Dispose();
                            
                            taskLogsCount++;

                            if (taskLogsCount % 100 == 0)
                                log.InfoFormat("Imported {0:n0} activity logs...", taskLogsCount);
                        }
                        
                        // Strips two characters from each end: "%%task-1.log%%" (14 characters)
                        // gives Substring(2, 10), that is "task-1.log".
                        var header = line.Substring(2, line.Length - 4);
                        var localPath = GetLogFilePath(logDirectory, header);
                        currentFile = new StreamWriter(localPath);
                    }
                    else if (currentFile != null && !string.IsNullOrWhiteSpace(line))
                        currentFile.WriteLine(line);
                }

                // The last file has no following header, so it is closed and counted here; an
                // empty stream leaves the count at 0.
                if (currentFile != null)
                {
                    currentFile.Flush();
                    currentFile.Dispose();

                    taskLogsCount++;
                }
            }
            
            log.InfoFormat("{0:n0} activity logs imported successfully", taskLogsCount);
        }

        /// <summary>
        /// Resolves fileName against the log directory (the current directory when none is set) and
        /// throws InvalidDataException unless the result lies inside it. Example: directory C:\Logs
        /// and name ..\x.txt resolve to C:\x.txt, which lacks the prefix C:\Logs\ and is rejected.
        /// </summary>
        static string GetLogFilePath(string logDirectory, string fileName)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(logDirectory) ? "." : logDirectory);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // Appending the separator stops a sibling such as C:\Logs2\a.txt from passing the
            // prefix check for C:\Logs; the comparison ignores case.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The activity log name '" + fileName + "' does not refer to a file within the activity log directory.");
            return fullPath;
        }

        async Task ReadSmugglerFile(Package package, string url)
        {
            log.Info("Reading the RavenDB export file; this can take some time and may not produce much output, please wait...");
            // Unlike the other parts, the database export is required; GetPart throws if it is
            // absent.
            var smugglerPart = package.GetPart(new Uri(ImportExportConstants.SmugglerFilePartUri, UriKind.Relative));
            using (var smugglerFile = smugglerPart.GetStream())
            using (var stream = encryption.ReadAsPlaintext(smugglerFile))
            {
                // Only documents and attachments are imported, and the timeout of 3600000 ms is
                // one hour.
                var options = new SmugglerOptions
                {
                    OperateOnTypes = ImportExportConstants.BackedUpItemTypes,
                    Timeout = 3600000
                };

                if (options.Filters == null)
                {
                    options.Filters = new List<FilterSetting>();
                }

                // A filter on the document id path with the single value
                // Raven/Encryption/Verification goes into the options handed to the import.
                var excludeMasterKeyCheck = new FilterSetting { Path = "@metadata.@id", Values = new List<string> { "Raven/Encryption/Verification" } };
                options.Filters.Add(excludeMasterKeyCheck);
                
                // When the store is an embeddable document store the data goes straight into its
                // in-process database; otherwise it goes over HTTP to url with the process's
                // default network credentials.
                if(storageEngine.Store is EmbeddableDocumentStore && octopusConfiguration.StorageMode == StorageMode.Embedded)
                    await new DataDumper(((EmbeddableDocumentStore) storageEngine.Store).DocumentDatabase, options).ImportData(stream, options);
                else
                {
                    var ravenConnection = new RavenConnectionStringOptions
                    {
                        Url = url,
                        Credentials = CredentialCache.DefaultNetworkCredentials
                    };

                    var smuggler = new SmugglerApi(options, ravenConnection);
                    await smuggler.ImportData(stream, options);
                }
            }
            
            log.Info("RavenDB database imported successfully.");
        }
    }
}
