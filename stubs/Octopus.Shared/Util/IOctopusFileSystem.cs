// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>The server's window onto the disk: files and folders, with retries where a file may be held by another process.</summary>
public interface IOctopusFileSystem
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    bool DirectoryIsEmpty(string path);

    void EnsureDirectoryExists(string directoryPath);
    void CreateDirectory(string path);
    string GetFullPath(string relativeOrAbsoluteFilePath);
    string RemoveInvalidFileNameChars(string path);

    IEnumerable<string> EnumerateFiles(string parentDirectoryPath, params string[] searchPatterns);
    IEnumerable<string> EnumerateFiles<TKey>(string parentDirectoryPath, Func<IFileInfo, TKey> orderBy);
    IEnumerable<string> EnumerateFilesRecursively(string parentDirectoryPath, params string[] searchPatterns);
    IEnumerable<string> EnumerateDirectories(string parentDirectoryPath);

    long GetFileSize(string path);
    DateTime GetFileCreationTimeUtc(string path);
    DateTime GetFileLastWriteTimeUtc(string path);
    string? GetFileVersion(string path);
    DriveInfo? SafelyGetOctopusDriveInfo(string path);
    bool DiskHasEnoughFreeSpace(string directoryPath, long requiredSpaceInBytes);
    void EnsureDiskHasEnoughFreeSpace(string directoryPath);
    void EnsureDiskHasEnoughFreeSpace(string directoryPath, long requiredSpaceInBytes);

    Stream OpenFile(string filename, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.Read);
    Stream OpenFile(string filename, FileAccess access, FileShare share = FileShare.Read);
    Stream CreateTemporaryFile(string extension, out string path);

    string ReadAllText(string path);
    string ReadFile(string path);
    void OverwriteFile(string path, string contents);
    void OverwriteFile(string path, byte[] contents);
    Task OverwriteFileAsync(string path, string contents, CancellationToken cancellationToken);
    Task OverwriteFileAsync(string path, byte[] contents, CancellationToken cancellationToken);
    void WriteAllText(string path, string contents);
    void WriteAllBytes(string path, byte[] contents);
    void AppendToFile(string path, string contents);
    void OverwriteAndDelete(string originalFile, string temporaryReplacement);
    ReplaceStatus Replace(string path, Stream stream, int overwriteFileRetryAttempts = 3);
    Task<ReplaceStatus> ReplaceAsync(string path, Stream stream, CancellationToken cancellationToken, int maxRetries = 3);

    void CopyFile(string sourceFile, string destinationFile, int overwriteFileRetryAttempts = 3);
    void CopyDirectory(string sourceDirectory, string targetDirectory, int overwriteFileRetryAttempts = 3);
    void MoveFile(string sourceFile, string destinationFile);
    void MoveDirectory(string sourceDirectory, string destinationDirectory);

    void DeleteFile(string path, DeletionOptions? options = null);
    Task DeleteFileAsync(string path, CancellationToken cancellationToken, DeletionOptions? options = null);
    void DeleteDirectory(string path, DeletionOptions? options = null);
    Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken, DeletionOptions? options = null);
    void PurgeDirectory(string targetDirectory, DeletionOptions options);
    Task PurgeDirectory(string targetDirectory, CancellationToken cancellationToken, DeletionOptions options);
    Task PurgeDirectory(string targetDirectory, Predicate<IFileInfo> include, Func<string, IEnumerable<string>> enumerateFiles, CancellationToken cancellationToken, DeletionOptions options);
}
