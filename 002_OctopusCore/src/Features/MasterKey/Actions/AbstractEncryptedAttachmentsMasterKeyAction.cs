using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.MasterKey;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public abstract partial class AbstractEncryptedAttachmentsMasterKeyAction<TModel> : IFileSystemMasterKeyAction
    where TModel : class, IHaveEncryptedAttachments
{
    readonly MasterKeyEncryptedAttachmentStore masterKeyEncryptedAttachmentStore;
    readonly IEventStore eventStore;
    readonly ILogger logger;
    readonly IOctopusFileSystem octopusFileSystem;

    internal const string BackupDirectoryNameSuffix = "_MasterKeyRotationBackup";
    const string RotationStagingDirectoryName = "MasterKeyRotationStaging";

    // Staged copies are saved under the rotation staging folder with their keys relative to the
    // store root, so the model's own folder reappears inside it; that folder is what a commit moves
    // in place of the attachments directory.
    static string StagingDirectoryName => Path.Combine(RotationStagingDirectoryName, TModel.EncryptedAttachmentDirectoryName);

    protected AbstractEncryptedAttachmentsMasterKeyAction(MasterKeyEncryptedAttachmentStore masterKeyEncryptedAttachmentStore,
        IOctopusFileSystem octopusFileSystem,
        IEventStore eventStore,
        ILogger logger)
    {
        this.octopusFileSystem = octopusFileSystem;
        this.masterKeyEncryptedAttachmentStore = masterKeyEncryptedAttachmentStore;
        this.eventStore = eventStore;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the path to the staging directory where the attachment files should be stored during rotation.
    /// </summary>
    /// <returns>Staging directory path</returns>
    string GetStagingDirectoryPath()
    {
        // The staging directory sits under the store root, so attachment keys written as
        // RotationStagingDirectoryName plus the key land inside it.
        return Path.Combine(masterKeyEncryptedAttachmentStore.RootDirectoryPath, StagingDirectoryName);
    }

    /// <summary>
    /// The directory under the store root that holds the attachments of this model type.
    /// </summary>
    string GetAttachmentsDirectoryPath()
    {
        return Path.Combine(masterKeyEncryptedAttachmentStore.RootDirectoryPath, TModel.EncryptedAttachmentDirectoryName);
    }

    public async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
    {
        return await Handle(false, cancellationToken);
    }

    public async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
    {
        return await Handle(true, cancellationToken);
    }

    async Task<MasterKeyActionResult> Handle(bool rotate, CancellationToken cancellationToken)
    {
        var modelType = typeof(TModel);
        logger.Information("Checking attachments for {Name}...", modelType.Name);

        var attachmentsDirectory = GetAttachmentsDirectoryPath();
        // A staging directory left by an earlier run is removed first, so a commit never picks up
        // files from a previous attempt.
        await DeleteStagingDirectory(cancellationToken);

        // The enumeration is consumed twice, once by Count and once by the loop, so the file
        // system is walked twice.
        var allAttachments = octopusFileSystem.EnumerateFilesRecursively(attachmentsDirectory);
        var total = allAttachments.Count();
        var result = new MasterKeyActionResult(typeof(TModel), total);

        // With no files there is nothing to stage, and no staging directory is created, so a later
        // commit logs and returns without moving anything.
        if (total == 0)
        {
            return result;
        }

        if (rotate)
        {
            var count = 0;
            foreach (var filePath in allAttachments)
            {
                cancellationToken.ThrowIfCancellationRequested();

                count++;
                logger.Debug("Processing attachment {AttachmentPath} for {Name}", filePath, modelType.Name);

                // Keys are relative to the store root, not to the attachments directory, because
                // the store resolves keys against its root.
                var attachmentKey = Path.GetRelativePath(masterKeyEncryptedAttachmentStore.RootDirectoryPath, filePath);
                await LoadAndSaveAttachment(attachmentKey, cancellationToken);

                result.WithAttachment<TModel>(filePath);

                if (count % 1000 == 0)
                {
                    logger.Information("Processing {Name} - ({CurrentCount} of {TotalCount})", modelType.Name, count, total);
                }
            }
        }
        else
        {
            // On reset nothing is copied: an empty staging directory is created so that committing
            // swaps the attachments directory for an empty one, which is what deletes the files.
            var stagingDirectory = GetStagingDirectoryPath();
            octopusFileSystem.CreateDirectory(stagingDirectory);

            await eventStore.StoreAsync(
                new EventBuilder(EventCategory.AttachmentsDeleted, null)
                    .Append($"Encrypted attachments in {attachmentsDirectory} have been deleted."),
                cancellationToken);
        }

        return result;
    }

    public async Task DeleteStagedAttachments(CancellationToken cancellationToken)
    {
        try
        {
            await DeleteStagingDirectory(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "An error occurred deleting the master key rotation staging directory of encrypted attachments for {ModelName}. " +
                               "The folder {StagingDirectory} can be safely manually deleted.", typeof(TModel).Name, GetStagingDirectoryPath());
        }
    }

    /// <summary>
    /// Swaps the staged files in by renaming: original to backup, staging to original, then the
    /// backup is deleted. A failure at either move stops the sequence and leaves the backup for
    /// manual restore.
    /// </summary>
    public async Task CommitStagedAttachments(CancellationToken cancellationToken)
    {
        var attachmentPath = GetAttachmentsDirectoryPath();
        var stagingDirectoryPath = GetStagingDirectoryPath();

        if (!octopusFileSystem.DirectoryExists(stagingDirectoryPath))
        {
            logger.Information("No master key rotation staging directory exists for {ModelName}. This indicates there was no encrypted attachments that needed rotating.",
                typeof(TModel).Name);
            return;
        }

        var backupDirectoryPath = attachmentPath + BackupDirectoryNameSuffix;
        try
        {
            // If this move fails, the original directory has not been renamed and the staging
            // directory is left in place.
            octopusFileSystem.MoveDirectory(attachmentPath, backupDirectoryPath);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An error occured backing up the encrypted attachments for {ModelName}. " +
                             "To restore the encrypted attachments, restore the files in the backup directory into the original directory. " +
                             "Original Directory: {AttachmentDirectory}. Backup directory: {BackupDirectory}",
                typeof(TModel).Name, attachmentPath, backupDirectoryPath);
            return;
        }

        try
        {
            // If this move fails, the original files are only in the backup directory, which is
            // why it is kept.
            octopusFileSystem.MoveDirectory(stagingDirectoryPath, attachmentPath);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "An error occured copying staged encrypted attachments for {ModelName}. " +
                             "To restore the encrypted attachments, restore the files in the backup directory into the original directory. " +
                             "Original Directory: {AttachmentDirectory}. Backup directory: {BackupDirectory}",
                typeof(TModel).Name, attachmentPath, backupDirectoryPath);
            return;
        }

        try
        {
            // The swap has already succeeded here, so a failure only leaves a redundant backup
            // behind and is logged as a warning.
            await octopusFileSystem.DeleteDirectoryAsync(backupDirectoryPath, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "An error occured deleting the backup of the encrypted attachments for {ModelName}. " +
                               "The folder {BackupDirectory} can be safely deleted.", typeof(TModel).Name, backupDirectoryPath);
        }
    }

    async Task DeleteStagingDirectory(CancellationToken cancellationToken)
    {
        var stagingDirectoryPath = GetStagingDirectoryPath();
        if (octopusFileSystem.DirectoryExists(stagingDirectoryPath))
        {
            await octopusFileSystem.DeleteDirectoryAsync(stagingDirectoryPath, cancellationToken);
        }
    }

    /// <summary>
    /// Loads the attachment from the original directory and saves it into the staging directory.
    ///
    /// It is done this way as the attachment reads from cache - meaning that even if the attachment file is written to a different file, the cache will not be updated
    /// to reflect the stream of data saved to the different directory.
    ///
    /// The order of operation is also important to ensure that HA nodes reading from filesystem are unlikely to read a cached file with the wrong encryption key
    ///
    /// Do not use - move attachment operations, these actually try and reuse underlying file streams and open streams.
    /// Instead just read the original file off disk and write it back to disk - this is definitely the safer way (it also ensures that attachments are decrypted correctly).
    /// </summary>
    /// <param name="attachmentKey">Key to the attachment file</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Task</returns>
    async Task LoadAndSaveAttachment(string attachmentKey, CancellationToken cancellationToken)
    {
        // The whole attachment is buffered in memory, so peak memory grows with the largest single
        // file.
        var memoryStream = new MemoryStream();
        await using (var stream = masterKeyEncryptedAttachmentStore.Get(attachmentKey))
        {
            if (stream != null)
            {
                await stream.CopyToAsync(memoryStream, cancellationToken);
            }
            else
            {
                // A missing attachment is skipped and nothing is written to staging for it.
                return;
            }
        }

        // The copy leaves the position at the end; without rewinding, an empty stream would be
        // stored.
        memoryStream.Seek(0, SeekOrigin.Begin);
        await masterKeyEncryptedAttachmentStore.PutAsync(Path.Combine(RotationStagingDirectoryName, attachmentKey), memoryStream, cancellationToken);
    }
}
