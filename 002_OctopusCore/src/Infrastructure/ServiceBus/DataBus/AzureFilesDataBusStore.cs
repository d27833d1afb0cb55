/*
 * Stores and reads DataBus payloads as files under a "DataBus" directory on an Azure file share,
 * with keys shaped as "directory/file". Write splits the key, creates the file at the stream's
 * length (creating missing parent directories if needed), then uploads the content; the create and
 * upload steps each run under their own retry policy. Read buffers a whole file into memory.
 * DeleteDirectoriesOlderThan lists the top-level directories, asks the key generator for each
 * one's expiration time, and passes expired ones to the recursive deleter, logging and skipping
 * failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using NodaTime;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Polly;
using Polly.Retry;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    public class AzureFilesDataBusStore : IAzureFilesDataBusStore
    {
        const int MaxUploadRetries = 3;

        readonly ILogger logger;
        readonly DataBusKeyGenerator keyGenerator;
        readonly IAzureFilesRecursiveDeleter recursiveDeleter;
        /// <summary>
        /// Every read, write and delete is rooted at this one client, so all operations share the
        /// same "DataBus" path on the share.
        /// </summary>
        readonly ShareDirectoryClient DataBusDirectoryClient;

        public AzureFilesDataBusStore(ShareClient shareClient, ILogger logger, DataBusKeyGenerator keyGenerator, IAzureFilesRecursiveDeleter recursiveDeleter)
        {
            this.logger = logger;
            this.keyGenerator = keyGenerator;
            this.recursiveDeleter = recursiveDeleter;
            DataBusDirectoryClient = shareClient.GetRootDirectoryClient().GetSubdirectoryClient("DataBus");
        }

        public async Task<Stream> Read(string key, CancellationToken cancellationToken)
        {
            var activity = Activity.Current;
            // Backslashes become forward slashes so "a\b" and "a/b" resolve to the same file; the
            // full relative path, directory part included, is handed to GetFileClient.
            var normalizedKey = key.Replace('\\', '/');
            var fileClient = DataBusDirectoryClient.GetFileClient(normalizedKey);
            activity?.AddTag("azure_files_store.read.path", fileClient.Path);

            var download = await fileClient.DownloadAsync(cancellationToken: cancellationToken);
            // The whole download is copied into memory and rewound to position 0, so the caller
            // reads from the start but the entire payload is held in memory.
            var copyStream = new MemoryStream();
            await download.Value.Content.CopyToAsync(copyStream, cancellationToken);
            copyStream.Seek(0, SeekOrigin.Begin);
            return copyStream;
        }

        /// <summary>
        /// A new policy is built on each access of this property; RetryAsync(3) allows one initial
        /// attempt plus up to 3 immediate retries (4 in all) on request failures or I/O errors,
        /// logging a warning before each retry.
        /// </summary>
        AsyncPolicy UploadRetryPolicy => Policy
            .Handle<RequestFailedException>()
            .Or<IOException>()
            .RetryAsync(MaxUploadRetries, (exception, retryCount) =>
            {
                logger.Warning(exception,
                    "Exception while writing to Azure Files DataBus. Retrying... (attempt {RetryCount} of {Retries})",
                    retryCount,
                    MaxUploadRetries);
            });

        public async Task Write(string key, Stream encryptedStream, CancellationToken cancellationToken)
        {
            var activity = Activity.Current;
            try
            {
                // Parse the key to extract timestamp directory and filename
                // Key format: "YYYY-MM-DDTHHZ/guid"
                var parts = key.Replace('\\', '/').Split('/');
                // Only one directory level is created, so a key with no slash ("x") or extra
                // segments ("x/y/z") is rejected before any storage call.
                if (parts.Length != 2)
                {
                    throw new InvalidOperationException($"Invalid key format: {key}. Expected format: 'YYYY-MM-DDTHHZ/guid'");
                }

                var directoryName = parts[0];
                var fileName = parts[1];

                // Get the client for the timestamp subdirectory
                var targetDirectory = DataBusDirectoryClient.GetSubdirectoryClient(directoryName);
                var fileClient = targetDirectory.GetFileClient(fileName);
                activity?.AddTag("azure_files_store.write.path", fileClient.Path);

                // Get the content length before resetting the position
                var contentLength = encryptedStream.Length;
                // Reading Length needs a seekable stream; the file size has to be fixed at
                // creation, before any content is uploaded.
                encryptedStream.Seek(0, SeekOrigin.Begin);

                // Create the file with proper content-length
                await UploadRetryPolicy.ExecuteAsync(async () =>
                {
                    try
                    {
                        // The create is tried first on the assumption that the directories exist;
                        // only a ParentNotFound error triggers creating them and one further
                        // create.
                        await fileClient.CreateAsync(contentLength, cancellationToken: cancellationToken);
                    }
                    catch (RequestFailedException ex) when (ex.ErrorCode == "ParentNotFound")
                    {
                        // The root must come before the timestamp subdirectory, since a
                        // subdirectory can't be created inside a missing parent.
                        await DataBusDirectoryClient.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
                        await targetDirectory.CreateIfNotExistsAsync(cancellationToken: cancellationToken);
                        await fileClient.CreateAsync(contentLength, cancellationToken: cancellationToken);
                    }
                });

                // Upload is retried separately so a failed upload does not re-create the file; the
                // stream is rewound before each attempt.
                await UploadRetryPolicy.ExecuteAsync(async () =>
                {
                    encryptedStream.Seek(0, SeekOrigin.Begin);
                    await fileClient.UploadAsync(encryptedStream, options: null, cancellationToken: cancellationToken);
                });

                logger.Debug("DataBus saved stream to Azure Files at '{Path}'.", fileClient.Path);
            }
            catch (Exception ex)
            {
                // Every failure, including an invalid key or cancellation, is recorded on the
                // current activity and logged with the original key before being rethrown.
                activity?.AddException(ex);
                activity?.SetStatus(ActivityStatusCode.Error);
                logger.Error(ex, "Failed to upload to Azure Files DataBus for key '{Key}'", key);
                throw;
            }
        }

        public async Task DeleteDirectoriesOlderThan(Instant expirationInstant, CancellationToken cancellationToken)
        {
            // Only the immediate children of "DataBus" are listed; files at that level are
            // skipped, and directory names are expected to be parseable by the key generator.
            await foreach (var item in DataBusDirectoryClient.GetFilesAndDirectoriesAsync(cancellationToken: cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!item.IsDirectory)
                    continue;

                var directoryName = item.Name;
                var directory = keyGenerator.ParseDirectory(directoryName);

                if (!directory.HasValue)
                {
                    logger.Warning("Found a directory {Directory} that we couldn't parse to find a retention time", directoryName);
                    continue;
                }

                // A directory is deleted only when its expiration time is strictly earlier than
                // expirationInstant; an equal time counts as not yet expired.
                if (directory.Value.ExpirationTime >= expirationInstant)
                    continue;

                // Each deletion gets its own span, so a failure is attributed to the specific
                // directory.
                using var activity = ServiceBusActivitySource.Source.StartActivity("DeleteDataBusDirectory");
                activity?.SetTag("databus.directory", directoryName);
                activity?.SetTag("databus.expiration_time", directory.Value.ExpirationTime.ToString());
                activity?.SetTag("databus.store", "AzureFiles");

                try
                {
                    await recursiveDeleter.DeleteDirectory(DataBusDirectoryClient, directoryName, cancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    // Cancellation is rethrown to stop the whole sweep, while other errors are
                    // only logged so one failing directory doesn't block cleanup of the rest.
                    activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    activity?.AddException(ex);
                    throw;
                }
                catch (Exception ex)
                {
                    activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                    activity?.AddException(ex);
                    logger.Warning(ex, "Failed to delete Azure Files DataBus directory: {DirectoryName}, continuing with next directory", directoryName);
                }
            }
        }
    }
}
