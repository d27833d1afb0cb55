/*
 * Stores NServiceBus data-bus payloads as encrypted files in a DataBus folder, placed under the
 * cluster shared directory or, failing that, the home directory. Put asks DataBusKeyGenerator for
 * a relative key made of an expiry-hour folder plus a GUID file name. It then encrypts the whole
 * payload into memory with the master key and writes it through the file system, retrying on
 * IOException with Polly. Get resolves the same key against the root, decrypts the whole file into
 * memory and returns that buffer rewound to its start. Every operation opens a tracing activity,
 * and write failures are logged, recorded on the current activity and rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus.DataBus;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Security.MasterKey;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Polly;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    /// <summary>
    /// A custom implementation of the NServiceBus DataBus interface
    /// The data bus reads and writes to disk storing the files in the cluster directory in the
    /// DataBus directory with keys based on when the file will expire.
    /// </summary>
    public class EncryptingDataBus : IDataBus
    {
        // NServiceBus 7.0.1's data bus members carry no token: each forwards to the member below.
        Task IDataBus.Start() => Start();
        Task<Stream> IDataBus.Get(string key) => Get(key);
        Task<string> IDataBus.Put(Stream stream, TimeSpan timeToBeReceived) => Put(stream, timeToBeReceived);

        /// <summary>
        /// Appended to the working directory in the constructor, so every key is resolved under
        /// that directory's DataBus subfolder.
        /// </summary>
        const string DataBusFolderName = "DataBus";

        // An absolute upper limit to prevent stupid times being used (e.g. kill the sun, do a beach day perhaps)
        static readonly Duration MaxMessageTimeToLive = Duration.FromDays(14);

        private readonly IMasterKeyEncryption masterKeyEncryption;
        private readonly ILogger logger;
        private readonly IOctopusFileSystem octopusFileSystem;
        private readonly DataBusKeyGenerator keyGenerator;
        /// <summary>
        /// Absolute root fixed at construction; Get and Put both combine it with the relative key,
        /// so a key from Put only resolves against the same root.
        /// </summary>
        private readonly string rootPath;

        public EncryptingDataBus(
            IMasterKeyEncryption masterKeyEncryption,
            IOctopusFileSystem octopusFileSystem,
            IOctopusPaths octopusPaths,
            IHomeConfiguration homeConfiguration,
            DataBusKeyGenerator keyGenerator,
            ILogger logger)
        {
            this.masterKeyEncryption = masterKeyEncryption;
            this.octopusFileSystem = octopusFileSystem;
            this.keyGenerator = keyGenerator;
            this.logger = logger;
            // The cluster shared directory wins when set; otherwise the home directory is used,
            // and if both are null construction fails instead of storing under an undefined path.
            var workingDirectory = octopusPaths.ClusterSharedDirectory ?? homeConfiguration.HomeDirectory ??
                                   throw new InvalidOperationException("Could not determine where to create the temporary scripts folder.");
            // GetFullPath turns a relative configured directory into an absolute one before the
            // DataBus folder is appended.
            rootPath = Path.Combine(octopusFileSystem.GetFullPath(workingDirectory), DataBusFolderName);
        }

        /// <summary>
        /// Expects a key as returned by Put, e.g. 2018-05-04T06Z plus a GUID file name. The file is
        /// opened read-only and its full plaintext is copied into memory by DecryptStream, so the
        /// returned stream is a separate buffer, not the file.
        /// </summary>
        public async Task<Stream> Get(string key, CancellationToken cancellationToken = default(CancellationToken))
        {
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(EncryptingDataBus) + ".Get");

            var filePath = Path.Combine(rootPath, key);
            var directory = Path.GetDirectoryName(filePath);
            // Path.GetDirectoryName returns null for a root path, so a key that resolves to a root
            // is rejected before any file access.
            if (directory == null) throw new InvalidOperationException("Failed to generate folder for databus.");

            activity?.AddTag("encrypting_data_bus.get.directory", directory);
            activity?.AddTag("encrypting_data_bus.get.file", filePath);

            logger.Debug("Opening data bus stream from '{0}'.", filePath);
            // FileShare.ReadWrite lets the read open the file even while another handle has it
            // open for reading or writing.
            var fileStream = octopusFileSystem.OpenFile(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return await DecryptStream(fileStream, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the relative key that Get needs later; only ciphertext reaches disk, and the
        /// caller's stream is read but not disposed here.
        /// </summary>
        public async Task<string> Put(Stream stream, TimeSpan timeToBeReceived, CancellationToken cancellationToken = default(CancellationToken))
        {
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(EncryptingDataBus) + ".Put");

            // The requested lifetime is capped at MaxMessageTimeToLive. A 30-day timeToBeReceived
            // lands in the folder for the hour 14 days from now, while 2 hours gives the folder
            // for the hour 2 hours from now.
            var key = keyGenerator.GenerateKey(Duration.FromTimeSpan(timeToBeReceived), MaxMessageTimeToLive);
            var filePath = Path.Combine(rootPath, key);
            var directory = Path.GetDirectoryName(filePath);
            if (directory == null) throw new InvalidOperationException("Failed to generate folder for databus.");

            activity?.AddTag("encrypting_data_bus.put.directory", directory);
            activity?.AddTag("encrypting_data_bus.put.file", filePath);

            // The hour folder may not exist yet, so it is created first; this call sits outside
            // the retry policy, so a failure here is not retried.
            octopusFileSystem.CreateDirectory(directory);
            // The original position is kept so each attempt can rewind a seekable stream and
            // encrypt the payload from the same start.
            var startPosition = stream.CanSeek ? stream.Position : 0;
                  
            // RetryAsync(3) means one attempt plus up to three retries. Only IOException and its
            // subclasses, such as file, directory or drive not found and path too long, trigger a
            // retry. UnauthorizedAccessException is not an IOException, so it escapes on the first
            // failure.
            await Policy.Handle<IOException>()
                .RetryAsync(3, (exception, retryCount) =>
                {
                    // retryCount runs from 1 to 3; the literal 3 here mirrors the retry count
                    // above and has to change with it.
                    logger.Warning(exception, "Exception while writing to NSB DataBus. Retrying... (attempt {RetryCount} of {Retries})", retryCount, 3);
                })
                .ExecuteAsync(async () =>
                {
                    // This writes the files with the key such that the file is in a relative path, named with a Guid which serves as the unique key.
                    // e.g. dfe8b2e3-6d4d-4f15-b157-0d4586b11fbe in the directory 2018-05-04T06Z (i.e. the date rounded down to the hour)
                    if (stream.CanSeek)
                        stream.Position = startPosition;
                    // Encryption and writing happen together, so each retry re-encrypts the
                    // rewound stream into a fresh buffer.
                    await ExecuteWithExceptionHandling(filePath, stream, cancellationToken);
                });
            return key;
        }

        /// <summary>
        /// No setup happens here because Put creates directories as it needs them, so Start only
        /// logs the root.
        /// </summary>
        public async Task Start(CancellationToken cancellationToken = default(CancellationToken))
        {
            await Task.CompletedTask;
            logger.Debug("Starting DataBus using directory '{0}'.", rootPath);
        }

        /// <summary>
        /// Encrypts the stream into a memory buffer, then hands it to ReplaceAsync, whose own three
        /// retries run nested inside the Polly retries in Put. Every catch logs the error and
        /// records the exception, its HResult and an error status on Activity.Current. It then
        /// rethrows, so the retry policy still sees the original exception type.
        /// </summary>
        private async Task ExecuteWithExceptionHandling(string filePath, Stream stream, CancellationToken cancellationToken)
        {
            try
            {
                // The encrypted buffer is disposed once ReplaceAsync has consumed it.
                using var encryptedFile = await EncryptStream(stream, cancellationToken).ConfigureAwait(false);
                await octopusFileSystem.ReplaceAsync(filePath, encryptedFile, cancellationToken, maxRetries: 3).ConfigureAwait(false);

                logger.Debug("DataBus saved stream to '{0}'.", filePath);
                
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this clause must stay above
                // the general IOException clauses to get its own message.
                logger.Error(ex, "The file or directory cannot be found.");
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (DirectoryNotFoundException ex)
            {
                logger.Error(ex, "The file or directory cannot be found.");
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (DriveNotFoundException ex)
            {
                logger.Error(ex, "The drive specified in 'path' is invalid.");
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (PathTooLongException ex)
            {
                logger.Error(ex, "'path' exceeds the maximum supported path length.");
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Not an IOException, so after this rethrow the retry policy in Put lets it
                // propagate without another attempt.
                logger.Error(ex, "You do not have permission to create this file.");
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (IOException ioException) when ((ioException.HResult & 0xFFFF) == 0x0020)
            {
                // Matches on the low 16 bits of HResult only, e.g. 0x80070020 masked with 0xFFFF
                // gives 0x0020; filtered clauses must stay above the unfiltered IOException
                // clause.
                logger.Error(ioException, "There is a sharing violation.");
                Activity.Current?.AddException(ioException);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ioException.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (IOException ioException) when ((ioException.HResult & 0xFFFF) == 0x0050)
            {
                // Really this is just to add some logging for visibility
                logger.Error(ioException, "The file already exists.");
                // Same masking as the previous clause: 0x80070050 masks to 0x0050.
                Activity.Current?.AddException(ioException);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ioException.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (IOException ex)
            {
                // Catches every remaining IOException and logs its HResult and message; being an
                // IOException, it is still retried by Put.
                logger.Error(ex, "An exception occurred: Error code:{HResult}, Message: {Message}", ex.HResult, ex.Message);
                Activity.Current?.AddException(ex);
                Activity.Current?.AddTag("encrypting_data_bus.exception_hresult", ex.HResult);
                Activity.Current?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
        }

        /// <summary>
        /// Copies the plaintext through the master-key encrypting stream in 32 KB chunks into a
        /// MemoryStream, so the whole ciphertext is held in memory.
        /// </summary>
        private async Task<MemoryStream> EncryptStream(Stream stream, CancellationToken cancellationToken)
        {
            // This will encrypt the stream and return the encrypted bytes as a stream
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(EncryptingDataBus) + ".EncryptStream");
            activity?.AddTag("encrypting_data_bus.plaintext_size_bytes", stream.Length);
            var encryptedStream = new MemoryStream();
            var encryptingStream = masterKeyEncryption.WriteCiphertextTo(encryptedStream, true);
            try
            {
                await stream.CopyToAsync(encryptingStream, 32768, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Disposing the encrypting stream in finally completes its output before the
                // ciphertext length is measured, and releases it even when the copy fails or is
                // cancelled.
                if (encryptingStream != null)
                    await encryptingStream.DisposeAsync();
            }
            activity?.AddTag("encrypting_data_bus.encrypted_size_bytes", encryptedStream.Length);
            // Rewound so ReplaceAsync reads the ciphertext from its first byte.
            encryptedStream.Seek(0, SeekOrigin.Begin);
            return encryptedStream;
        }

        /// <summary>
        /// Mirror of EncryptStream: reads the file through the master-key decrypting stream and
        /// buffers the full plaintext in a new MemoryStream.
        /// </summary>
        private async Task<MemoryStream> DecryptStream(Stream encryptedStream, CancellationToken cancellationToken)
        {
            // This will decrypt the stream and return the decrypted bytes as a stream
            using var activity = ServiceBusActivitySource.Source.StartActivity(nameof(EncryptingDataBus) + ".DecryptStream");
            activity?.AddTag("encrypting_data_bus.encrypted_size_bytes", encryptedStream.Length);
            var memoryStream = new MemoryStream();
            var decryptedStream = masterKeyEncryption.ReadAsPlaintext(encryptedStream, false);
            try
            {
                await decryptedStream.CopyToAsync(memoryStream, cancellationToken);
            }
            finally
            {
                // Disposed in finally so the decrypting wrapper is released even if the copy
                // throws or is cancelled.
                if (decryptedStream != null)
                    await decryptedStream.DisposeAsync();
            }

            activity?.AddTag("encrypting_data_bus.plaintext_size_bytes", memoryStream.Length);

            // Rewound so the caller reads the payload from the start.
            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }
    }
}
