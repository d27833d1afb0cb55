/*
 * Stores claim-check payloads as files under one root directory, reads them back, and removes
 * expired folders. Write joins the key onto the root and creates the parent folder. It then runs
 * WriteToFile under a Polly policy that retries on IOException, rewinding a seekable stream before
 * each attempt. WriteToFile logs each failure by kind, marks the current Activity as failed, and
 * rethrows, so the retry policy still sees the exception. Read opens the file for the caller to
 * consume. DeleteDirectoriesOlderThan uses the key generator to read an expiration time from each
 * top-level folder name and deletes the expired folders one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NodaTime.Extensions;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Shared.Util;
using Polly;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    public class FileSystemDataBusStore : IFileSystemDataBusStore
    {
        /// <summary>
        /// Used only by the cleanup pass, to get an expiration time from a folder name.
        /// </summary>
        private readonly DataBusKeyGenerator keyGenerator;
        private readonly ILogger logger;
        private readonly IOctopusFileSystem octopusFileSystem;
        private readonly string localRootPath;
        /// <summary>
        /// Serves two roles: it is the Polly retry count, and it is also passed to ReplaceAsync.
        /// </summary>
        private const int MaxUploadRetries = 3;
        /// <summary>
        /// This constant and the next are compared with the low 16 bits of an IOException's
        /// HResult.
        /// </summary>
        private const int ErrorSharingViolation = 32;
        private const int ErrorFileExists = 80;

        public FileSystemDataBusStore(
            DataBusKeyGenerator keyGenerator,
            ILogger logger,
            IOctopusFileSystem octopusFileSystem,
            string rootPath)
        {
            this.keyGenerator = keyGenerator;
            this.logger = logger;
            this.octopusFileSystem = octopusFileSystem;
            localRootPath = rootPath;
        }
        
        public async Task Write(string key, Stream encryptedStream, CancellationToken cancellationToken)
        {
            // The key may contain subfolders, so the folder to create comes from the combined path
            // rather than from the root.
            var filePath = Path.Combine(localRootPath, key);
            var folder = Path.GetDirectoryName(filePath);

            // GetDirectoryName returns null when filePath is a root, which leaves no folder to
            // create.
            if (folder == null)
                throw new InvalidOperationException("Failed to generate folder for databus.");

            Activity.Current?.AddTag("filesystem_store.write.directory", folder);
            Activity.Current?.AddTag("filesystem_store.write.file", filePath);
            octopusFileSystem.CreateDirectory(folder);
            // Only seekable streams can be restarted, so this position is used only when CanSeek
            // is true.
            var startPosition = encryptedStream.CanSeek ? encryptedStream.Position : 0;

            // With 3 retries a write gets at most 4 attempts, and a warning for attempt 1, 2 or 3
            // of 3 is logged before each retry. FileNotFound, DirectoryNotFound, DriveNotFound and
            // PathTooLong all derive from IOException, so they are retried too.
            // UnauthorizedAccessException is not an IOException, so it fails the write at once.
            await Policy.Handle<IOException>()
                .RetryAsync(MaxUploadRetries, (exception, retryCount)
                    => logger.Warning(exception, "Exception while writing to NSB DataBus. Retrying... (attempt {RetryCount} of {Retries})",
                        retryCount, MaxUploadRetries))
                .ExecuteAsync(() =>
                {
                    if (encryptedStream.CanSeek)
                        encryptedStream.Position = startPosition;
                    return WriteToFile(filePath, encryptedStream, cancellationToken);
                });
        }

        /// <summary>
        /// Only adds logging and Activity tags around ReplaceAsync. The catch order matters: the
        /// specific IOException subclasses must come before the filtered and general IOException
        /// clauses, or those would take them first.
        /// </summary>
        async Task WriteToFile(string filePath, Stream encryptedStream, CancellationToken cancellationToken)
        {
            var activity = Activity.Current;
            try
            {
                // Write rewinds a seekable stream to its starting position before each attempt, so a
                // retry after a partial write begins from the start of the payload.
                await octopusFileSystem.ReplaceAsync(filePath, encryptedStream, cancellationToken, MaxUploadRetries).ConfigureAwait(false);
                logger.Debug("DataBus saved stream to '{0}'.", filePath);
            }
            catch (FileNotFoundException exception)
            {
                logger.Error(exception, "The file or directory cannot be found.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);

                throw;
            }
            catch (DirectoryNotFoundException exception)
            {
                logger.Error(exception, "The file or directory cannot be found.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);

                throw;
            }
            catch (DriveNotFoundException exception)
            {
                logger.Error(exception, "The drive specified in 'path' is invalid.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);

                throw;
            }
            catch (PathTooLongException exception)
            {
                logger.Error(exception, "'path' exceeds the maximum supported path length.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);

                throw;
            }
            catch (UnauthorizedAccessException exception)
            {
                logger.Error(exception, "You do not have permission to create this file.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);

                throw;
            }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) == ErrorSharingViolation)
            {
                logger.Error(exception, "There is a sharing violation.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) == ErrorFileExists)
            {
                logger.Error(exception, "The file already exists.");
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
            catch (IOException exception)
            {
                logger.Error(exception, "An exception occurred: Error code:{HResult}, Message: {Message}", exception.HResult, exception.Message);
                activity?.AddException(exception);
                activity?.AddTag("filesystem_store.exception_hresult", exception.HResult);
                activity?.SetStatus(ActivityStatusCode.Error);
                throw;
            }
        }

        /// <summary>
        /// Does no asynchronous work, and the awaited completed task exists only to satisfy the
        /// async signature. The returned stream belongs to the caller, who must dispose it.
        /// FileShare.ReadWrite lets the file be read while other handles read or write it.
        /// </summary>
        public async Task<Stream> Read(string key, CancellationToken cancellationToken = new CancellationToken())
        {
            await Task.CompletedTask;

            var activity = Activity.Current;
            var filePath = Path.Combine(localRootPath, key);

            activity?.AddTag("filesystem_store.read.path", filePath);

            logger.Debug("Opening data bus stream from local filesystem '{FilePath}'.", filePath);
            return octopusFileSystem.OpenFile(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public async Task DeleteDirectoriesOlderThan(Instant expirationInstant, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // Check if the root directory exists
            if (!octopusFileSystem.DirectoryExists(localRootPath))
            {
                logger.Debug("DataBus root directory does not exist: {RootPath}", localRootPath);
                return;
            }

            // Only immediate subfolders are examined. Folders whose names the key generator cannot
            // parse are skipped and never deleted.
            var directories = octopusFileSystem.EnumerateDirectories(localRootPath);

            foreach (var directory in directories)
            {
                // The catch below excludes OperationCanceledException, so cancellation both here
                // and inside the delete ends the whole pass instead of moving on.
                cancellationToken.ThrowIfCancellationRequested();

                var directoryName = Path.GetFileName(directory);
                var parsedDirectory = keyGenerator.ParseDirectory(directoryName);

                if (!parsedDirectory.HasValue)
                    continue;

                // The comparison is strict: a folder that expires exactly at expirationInstant is
                // kept.
                if (parsedDirectory.Value.ExpirationTime < expirationInstant)
                {
                    // One activity is created for each expired folder and disposed when this if
                    // block ends, including on the continue path below.
                    using var activity = ServiceBusActivitySource.Source.StartActivity("DeleteDataBusDirectory", ActivityKind.Internal);
                    activity?.SetTag("databus.directory", directoryName);
                    activity?.SetTag("databus.expiration_time", parsedDirectory.Value.ExpirationTime.ToString());
                    activity?.SetTag("databus.store", "FileSystem");

                    try
                    {
                        // The folder may have disappeared since enumeration, so this is logged as
                        // already deleted rather than treated as a failure.
                        if (!octopusFileSystem.DirectoryExists(directory))
                        {
                            logger.Debug("DataBus directory already deleted or does not exist: {DirectoryPath}", directory);
                            activity?.SetTag("databus.already_deleted", true);
                            continue;
                        }

                        logger.Debug("Deleting expired DataBus directory: {DirectoryPath} (expired at {ExpirationTime})",
                            directory,
                            parsedDirectory.Value.ExpirationTime);

                        await octopusFileSystem.DeleteDirectoryAsync(directory, cancellationToken, DeletionOptions.TryThreeTimes);

                        logger.Debug("Successfully deleted DataBus directory: {DirectoryPath}", directory);
                        activity?.SetTag("databus.deleted", true);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                        activity?.AddException(ex);
                        logger.Warning(ex, "Failed to delete DataBus directory: {DirectoryPath}, continuing with next directory", directory);
                    }
                }
            }
        }
    }
}
