using Octopus.Shared.Util;

namespace Octopus.Core.Infrastructure.Mediator.Blobs;

/// <summary>
/// Stores only what we cannot into a temporary file, instead of in memory. Don't use for large files, these are
/// not cleaned up periodically, meaning they can end up taking up more disk space than desirable on an Octopus instance.
/// </summary>
public class TemporaryFileBlobRepository : IBlobRepository
{
    private readonly IOctopusFileSystem fileSystem;

    public TemporaryFileBlobRepository(IOctopusFileSystem fileSystem)
    {
        this.fileSystem = fileSystem;
    }

    public async Task<Stream> Get(BlobId id, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The file is opened read-only with FileShare.Read, so other readers may open it at the
        // same time but a writer cannot.
        return fileSystem.OpenFile(BuildFilePath(id), FileMode.Open, FileAccess.Read, FileShare.Read)!;
    }


    public async Task<(Stream Stream, BlobId Id)> Create(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The GUID makes each name unique within the shared temp folder; the prefix marks these
        // files as blobs.
        var id = new BlobId($"octo__blob__{Guid.NewGuid()}");
        return
        (
            fileSystem.OpenFile(BuildFilePath(id), FileMode.Create, FileAccess.Write, FileShare.Read)!,
            id
        );
    }
    
    public async Task Delete(BlobId id, CancellationToken cancellationToken)
    {
        // Failures after three attempts are ignored, so a failed delete can leave the file in the
        // temp folder.
        await fileSystem.DeleteFileAsync(BuildFilePath(id), cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
    }

    static string BuildFilePath(BlobId id)
    {
        // All blobs live directly in the system temp path, so the id must be a plain file name
        // with no separators.
        return Path.Combine(Path.GetTempPath(), id.Value);
    }
}
