/*
 * Deletes a named subdirectory of an Azure file share in three steps: check that it exists, delete
 * its files in parallel, then delete the directory itself. Each delete call goes through one
 * static Polly policy that retries HTTP 429 throttling. File deletions are best-effort: any error
 * except cancellation is swallowed. Entries that are subdirectories are filtered out and not
 * descended into. When the directory is still not empty, the final delete gets a 409, which is
 * logged as a warning instead of thrown.
 */
using Azure;
using Azure.Storage.Files.Shares;
using Polly;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public class AzureFilesDirectoryPurger(ILogger logger) : IAzureFilesRecursiveDeleter
{
    /// <summary>
    /// Shared by all instances and calls. It handles only RequestFailedException with status 429,
    /// and two retries mean at most three attempts per call.
    /// </summary>
    private static readonly AsyncPolicy ThrottlingRetryPolicy =
        Policy
            .Handle<RequestFailedException>(ex => ex.Status == 429)
            .WaitAndRetryAsync(
                retryCount: 2,
                (retryAttempt, exception, _) =>
                {
                    // Honour Retry-After header when present; fall back to exponential backoff
                    if (exception is RequestFailedException rfe &&
                        rfe.GetRawResponse()?.Headers.TryGetValue("Retry-After", out var retryAfterValue) == true &&
                        int.TryParse(retryAfterValue, out var retryAfterSeconds))
                    {
                        // Only whole-second Retry-After values are used. Any value that
                        // int.TryParse rejects falls through to the backoff below.
                        return TimeSpan.FromSeconds(retryAfterSeconds);
                    }

                    // retryAttempt starts at 1, so the waits are 2s and then 4s.
                    return TimeSpan.FromSeconds(Math.Pow(2, retryAttempt));
                },
                (_, _, _, _) => Task.CompletedTask);

    public async Task DeleteDirectory(ShareDirectoryClient parentDirectory, string directoryName, CancellationToken cancellationToken)
    {
        var directory = parentDirectory.GetSubdirectoryClient(directoryName);
        if (!await directory.ExistsAsync(cancellationToken))
        {
            logger.Debug("Azure Files directory already deleted or does not exist: {DirectoryPath}", directory.Path);
            return;
        }

        // For example, 4 cores give 2, 1 core gives 0 which is clamped to 1, and 32 cores give 16
        // which is clamped to 8.
        var parallelism = Math.Clamp(Environment.ProcessorCount / 2, min: 1, max: 8);
        logger.Debug("Starting deletion of Azure Files directory: {DirectoryPath} (parallelism: {Parallelism})", directory.Path, parallelism);

        var options = new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = cancellationToken };

        // Listing is streamed page by page into the parallel loop, and only files are kept.
        var files = directory.GetFilesAndDirectoriesAsync(cancellationToken: cancellationToken)
            .Where(f => !f.IsDirectory);

        await Parallel.ForEachAsync(files, options, async (item, ct) =>
        {
            try
            {
                // Cancellation is excluded from the catch, so it still stops the loop.
                await DeleteFileWithThrottlingRetry(directory.GetFileClient(item.Name), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Best-effort: directories are date-hour named and files have unique GUID names,
                // so a missed file is not a correctness issue.
            }
        });

        // Prevents the directory delete from starting once cancellation has been requested.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // After a 429, retries follow the same backoff as the file deletes. A 409 means
            // entries remain, for example files that failed above or subdirectories.
            await ThrottlingRetryPolicy.ExecuteAsync(ct => directory.DeleteIfExistsAsync(cancellationToken: ct), cancellationToken);
        }
        catch (RequestFailedException ex) when (ex.Status == 409)
        {
            logger.Warning("Azure Files directory not empty and could not be deleted: {DirectoryPath}. May be due to earlier failures.", directory.Path);
        }

        logger.Debug("Completed deletion: {DirectoryPath}", directory.Path);
    }

    /// <summary>
    /// Deletes a file, retrying on Azure 429 throttling responses (2 retries, exponential backoff, honouring
    /// Retry-After).
    /// </summary>
    private static async Task DeleteFileWithThrottlingRetry(ShareFileClient file, CancellationToken ct) =>
        await ThrottlingRetryPolicy.ExecuteAsync(async token => await file.DeleteIfExistsAsync(cancellationToken: token), ct);
}
