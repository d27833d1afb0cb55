/*
 * Writes a backup of the embedded document store and its related files into one
 * System.IO.Packaging file. Export rejects any storage mode that is not embedded, then creates the
 * package and adds four parts in turn: a smuggler export, the instance configuration file, the
 * activity logs and a check file. The smuggler, activity log and check parts are encrypted with
 * the master key. The configuration part is written as plain UTF-8 text, even though it carries
 * the same content type. Each part stream is wrapped in
 * PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper, which passes most calls through one lock
 * shared across the process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security.MasterKey;
using Raven.Abstractions.Data;
using Raven.Abstractions.Smuggler;
using Raven.Client;
using Raven.Smuggler;

namespace CalvaDor.Storage.ImportExport
{
    public class Exporter : IExporter
    {
        /// <summary>
        /// All four parts use this content type, including the configuration part, which is not
        /// encrypted.
        /// </summary>
        const string EncryptedContentType = "application/x-octobak";

        readonly ICalvaDorStorageConfiguration storageConfig;
        readonly IDocumentStore store;
        readonly IOctopusFileSystem fileSystem;
        readonly IApplicationInstanceSelector instanceSelector;
        readonly IApplicationInstanceStore instanceStore;

        public Exporter(ICalvaDorStorageConfiguration storageConfig, IDocumentStore store,
            IOctopusFileSystem fileSystem, IApplicationInstanceSelector instanceSelector,
            IApplicationInstanceStore instanceStore)
        {
            this.storageConfig = storageConfig;
            this.store = store;
            this.fileSystem = fileSystem;
            this.instanceSelector = instanceSelector;
            this.instanceStore = instanceStore;
        }

        public async Task Export(string path)
        {
            var url = GetStoreUrl();
            // The URL check runs before the file is opened, so a rejected export creates no file.
            if (url == null) throw new InvalidOperationException("Cannot perform a backup of an externally managed database.");

            // FileMode.Create overwrites any existing file at path, and FileShare.Read lets other
            // readers open it while it is being written.
            using (var stream = fileSystem.OpenFile(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            using (var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                package.PackageProperties.Description = "Octopus Deploy Backup";
                package.PackageProperties.Creator = "Octopus Deploy " + GetType().Assembly.GetName().Version;
                // The parts are added in this order, and the package is written out to the file
                // when the using blocks dispose it.
                await WriteSmugglerFile(package, store, url);
                WriteConfiguration(package);
                WriteActivityLogs(package);
                WriteCheckFile(package);
            }
        }

        void WriteConfiguration(Package package)
        {
            var part = package.CreatePart(new Uri("/CalvaDor.config", UriKind.Relative), EncryptedContentType);
            using (var writer = new StreamWriter(new PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper(part.GetStream()), Encoding.UTF8))
            {
                var app = instanceSelector.Current;
                // The configuration path is looked up for the currently selected application
                // instance, and the whole file is read into memory.
                var path = instanceStore.GetInstance(app.ApplicationName, app.InstanceName).ConfigurationFilePath;
                writer.Write(File.ReadAllText(path, Encoding.UTF8));
                writer.Flush();
            }
        }

        void WriteCheckFile(Package package)
        {
            // A fixed string is encrypted with the master key, so the part's content depends only
            // on that key.
            var part = package.CreatePart(new Uri("/masterkeycheck.txt", UriKind.Relative), EncryptedContentType);
            // The using blocks unwind in reverse order, so the writer flushes into the ciphertext
            // stream before that stream is disposed.
            using (var stream = MasterKeyEncryption.WriteCiphertextTo(storageConfig.MasterKey, new PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper(part.GetStream())))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write("Works on my machine");
                writer.Flush();
            }
        }

        void WriteActivityLogs(Package package)
        {
            var filesPath = storageConfig.ActivityLogDirectory;

            // GetFiles without a SearchOption returns only *.txt files in the top-level directory.
            // If there are none, the part holds an empty gzip stream.
            var files = Directory.GetFiles(filesPath, "*.txt");

            var part = package.CreatePart(new Uri("/activitylogs_complete.xml", UriKind.Relative), EncryptedContentType);
            // The gzip stream writes into the ciphertext stream, so the logs are compressed first
            // and then encrypted.
            using (var stream = MasterKeyEncryption.WriteCiphertextTo(storageConfig.MasterKey, new PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper(part.GetStream())))
            using (var gzip = new GZipStream(stream, CompressionMode.Compress))
            {
                foreach (var file in files)
                {
                    var filename = Path.GetFileName(file);
                    // Each entry is a header, the raw file bytes and a newline. For a.txt
                    // containing "x" on Windows, that gives "%%a.txt%%\r\nx\r\n".
                    var headerText = "%%" + filename + "%%" + Environment.NewLine;
                    var header = Encoding.UTF8.GetBytes(headerText);
                    gzip.Write(header, 0, header.Length);

                    // FileShare.ReadWrite allows the log file to stay open for writing elsewhere
                    // while it is copied.
                    using (var fileStream = fileSystem.OpenFile(file, FileAccess.Read, FileShare.ReadWrite))
                        fileStream.CopyTo(gzip);

                    var footer = Encoding.UTF8.GetBytes(Environment.NewLine);
                    gzip.Write(footer, 0, footer.Length);
                }
            }
        }

        async Task WriteSmugglerFile(Package package, IDocumentStore sourceStore, string url)
        {
            // Documents and attachments are exported straight into the master-key ciphertext
            // stream, without being written in plain form first.
            var part = package.CreatePart(new Uri("/smuggler.json", UriKind.Relative), EncryptedContentType);
            using (var stream = new PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper(part.GetStream()))
            using (var masterStream = MasterKeyEncryption.WriteCiphertextTo(storageConfig.MasterKey, stream))
            {
                var options = new SmugglerOptions
                {
                    OperateOnTypes = ItemType.Documents | ItemType.Attachments,
                    Timeout = 3600000
                };
                var connection = new RavenConnectionStringOptions
                {
                    Url = url,
                    Credentials = CredentialCache.DefaultNetworkCredentials
                };
                var smuggler = new SmugglerApi(options, connection);
                await smuggler.ExportData(masterStream, options, false, false, null);
                // The ciphertext stream is flushed before it is disposed.
                masterStream.Flush();
            }
        }

        string GetStoreUrl()
        {
            if (storageConfig.StorageMode == StorageMode.Embedded)
                return "http://" + storageConfig.EmbeddedDatabaseListenHostname + ":" + storageConfig.EmbeddedDatabaseListenPort;

            return null;
        }

        /// <summary>
        /// The wrapper forwards every member to the wrapped stream. Seek, SetLength, Read, Write,
        /// Flush, Length and setting Position run under one static lock, while the Can* properties
        /// and the Position getter do not.
        /// </summary>
        public class PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper : Stream
        {
            readonly Stream stream;

            public PleaseDoNotDeadlockDueToBugInFrameworkStreamWrapper(Stream stream)
            {
                this.stream = stream;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                lock (sync) return stream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                lock (sync) stream.SetLength(value);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (sync) return stream.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                lock (sync) stream.Write(buffer, offset, count);
            }

            public override bool CanRead { get { return stream.CanRead; } }
            public override bool CanSeek { get { return stream.CanSeek; } }
            public override bool CanWrite { get { return stream.CanWrite; } }
            public override long Length { get { lock (sync) return stream.Length; } }

            public override long Position
            {
                get { return stream.Position; }
                set { lock (sync) stream.Position = value; }
            }

            public override void Flush()
            {
                lock (sync) stream.Flush();
            }

            /// <summary>
            /// Disposing the wrapper also disposes the wrapped part stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                stream.Dispose();
            }

            /// <summary>
            /// The lock is static, so calls through every wrapper instance in the process are
            /// serialized against each other, not only calls on the same stream.
            /// </summary>
            static readonly object sync = new object();
        }
    }
}
