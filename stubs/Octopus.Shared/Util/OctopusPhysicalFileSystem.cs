// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;

namespace Octopus.Shared.Util;

/// <summary>
/// <see cref="IOctopusFileSystem"/> on the local disk. Deletes, copies and overwrites are tried
/// again a few times, because another process (an indexer, a virus scanner) may briefly hold a file.
/// </summary>
public class OctopusPhysicalFileSystem : IOctopusFileSystem
{
    /// <summary>Free space that must stay on a disk before a package is written to it.</summary>
    const long DefaultRequiredSpaceInBytes = 500L * 1024 * 1024;

    static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool DirectoryIsEmpty(string path) => !Directory.EnumerateFileSystemEntries(path).Any();

    public void EnsureDirectoryExists(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            Directory.CreateDirectory(directoryPath);
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public string GetFullPath(string relativeOrAbsoluteFilePath)
    {
        if (!Path.IsPathRooted(relativeOrAbsoluteFilePath))
            relativeOrAbsoluteFilePath = Path.Combine(Environment.CurrentDirectory, relativeOrAbsoluteFilePath);
        return Path.GetFullPath(relativeOrAbsoluteFilePath);
    }

    public string RemoveInvalidFileNameChars(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var invalid = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).ToHashSet();
        return new string(path.Where(c => !invalid.Contains(c)).ToArray());
    }

    public IEnumerable<string> EnumerateFiles(string parentDirectoryPath, params string[] searchPatterns)
        => Enumerate(parentDirectoryPath, SearchOption.TopDirectoryOnly, searchPatterns);

    public IEnumerable<string> EnumerateFiles<TKey>(string parentDirectoryPath, Func<IFileInfo, TKey> orderBy)
        => new DirectoryInfo(parentDirectoryPath).EnumerateFiles()
            .Select(f => (IFileInfo)new FileInfoAdapter(f))
            .OrderBy(orderBy)
            .Select(f => f.FullPath);

    public IEnumerable<string> EnumerateFilesRecursively(string parentDirectoryPath, params string[] searchPatterns)
        => Enumerate(parentDirectoryPath, SearchOption.AllDirectories, searchPatterns);

    static IEnumerable<string> Enumerate(string parentDirectoryPath, SearchOption option, string[] searchPatterns)
    {
        if (!Directory.Exists(parentDirectoryPath))
            return Enumerable.Empty<string>();
        return searchPatterns == null || searchPatterns.Length == 0
            ? Directory.EnumerateFiles(parentDirectoryPath, "*", option)
            : searchPatterns.SelectMany(pattern => Directory.EnumerateFiles(parentDirectoryPath, pattern, option)).Distinct();
    }

    public IEnumerable<string> EnumerateDirectories(string parentDirectoryPath)
        => Directory.Exists(parentDirectoryPath) ? Directory.EnumerateDirectories(parentDirectoryPath) : Enumerable.Empty<string>();

    public long GetFileSize(string path) => new FileInfo(path).Length;

    public DateTime GetFileCreationTimeUtc(string path) => File.GetCreationTimeUtc(path);

    public DateTime GetFileLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

    public string? GetFileVersion(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

    public DriveInfo? SafelyGetOctopusDriveInfo(string path)
    {
        try
        {
            var root = Path.GetPathRoot(GetFullPath(path));
            if (string.IsNullOrEmpty(root)) return null;
            // On Unix every path shares the root "/": the drive that holds the path is the mounted
            // drive whose root is the longest prefix of it.
            var full = GetFullPath(path);
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    public bool DiskHasEnoughFreeSpace(string directoryPath, long requiredSpaceInBytes)
    {
        var drive = SafelyGetOctopusDriveInfo(directoryPath);
        // When the drive cannot be read, nothing is known against the write.
        return drive == null || drive.AvailableFreeSpace > requiredSpaceInBytes;
    }

    public void EnsureDiskHasEnoughFreeSpace(string directoryPath) => EnsureDiskHasEnoughFreeSpace(directoryPath, DefaultRequiredSpaceInBytes);

    public void EnsureDiskHasEnoughFreeSpace(string directoryPath, long requiredSpaceInBytes)
    {
        var drive = SafelyGetOctopusDriveInfo(directoryPath);
        if (drive == null) return;
        // The space asked for is kept on top of the usual reserve, so the disk is not filled to the brim.
        var required = requiredSpaceInBytes < DefaultRequiredSpaceInBytes ? DefaultRequiredSpaceInBytes : requiredSpaceInBytes + DefaultRequiredSpaceInBytes;
        if (drive.AvailableFreeSpace < required)
            throw new IOException($"The drive containing the directory '{directoryPath}' on machine '{Environment.MachineName}' does not have enough free disk space available for this operation to proceed. " +
                                  $"The disk only has {ToFileSize(drive.AvailableFreeSpace)} available; please free up at least {ToFileSize(required)}.");
    }

    static string ToFileSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unit = 0;
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return $"{size:0.##} {units[unit]}";
    }

    public Stream OpenFile(string filename, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite, FileShare share = FileShare.Read)
    {
        try
        {
            return new FileStream(filename, mode, access, share);
        }
        catch (UnauthorizedAccessException)
        {
            // A read-only file is made writable once before giving up.
            var info = new FileInfo(filename);
            if (info.Exists && (info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly && access != FileAccess.Read)
            {
                info.Attributes &= ~FileAttributes.ReadOnly;
                return new FileStream(filename, mode, access, share);
            }
            throw;
        }
    }

    public Stream OpenFile(string filename, FileAccess access, FileShare share = FileShare.Read)
        => OpenFile(filename, access == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate, access, share);

    public Stream CreateTemporaryFile(string extension, out string path)
    {
        if (!string.IsNullOrEmpty(extension) && !extension.StartsWith("."))
            extension = "." + extension;
        path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        EnsureDirectoryExists(Path.GetDirectoryName(path)!);
        return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
    }

    public string ReadAllText(string path) => File.ReadAllText(path);

    public string ReadFile(string path) => File.ReadAllText(path);

    public void OverwriteFile(string path, string contents) => Retry(() => File.WriteAllText(path, contents), 3);

    public void OverwriteFile(string path, byte[] contents) => Retry(() => File.WriteAllBytes(path, contents), 3);

    public Task OverwriteFileAsync(string path, string contents, CancellationToken cancellationToken)
        => RetryAsync(ct => File.WriteAllTextAsync(path, contents, ct), 3, cancellationToken);

    public Task OverwriteFileAsync(string path, byte[] contents, CancellationToken cancellationToken)
        => RetryAsync(ct => File.WriteAllBytesAsync(path, contents, ct), 3, cancellationToken);

    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);

    public void WriteAllBytes(string path, byte[] contents) => File.WriteAllBytes(path, contents);

    public void AppendToFile(string path, string contents) => File.AppendAllText(path, contents);

    public void OverwriteAndDelete(string originalFile, string temporaryReplacement)
    {
        var backup = originalFile + ".backup" + Guid.NewGuid();
        if (!File.Exists(originalFile))
        {
            File.Move(temporaryReplacement, originalFile);
            return;
        }
        File.Replace(temporaryReplacement, originalFile, backup, true);
        DeleteFile(backup, DeletionOptions.TryThreeTimesIgnoreFailure);
    }

    public ReplaceStatus Replace(string path, Stream stream, int overwriteFileRetryAttempts = 3)
    {
        var existed = File.Exists(path);
        if (existed && SameContents(path, stream))
            return ReplaceStatus.Unchanged;
        EnsureDirectoryExists(Path.GetDirectoryName(Path.GetFullPath(path))!);
        Retry(() =>
        {
            if (stream.CanSeek) stream.Position = 0;
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.CopyTo(file);
        }, overwriteFileRetryAttempts);
        return existed ? ReplaceStatus.Updated : ReplaceStatus.Created;
    }

    public async Task<ReplaceStatus> ReplaceAsync(string path, Stream stream, CancellationToken cancellationToken, int maxRetries = 3)
    {
        var existed = File.Exists(path);
        if (existed && SameContents(path, stream))
            return ReplaceStatus.Unchanged;
        EnsureDirectoryExists(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await RetryAsync(async ct =>
        {
            if (stream.CanSeek) stream.Position = 0;
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.CopyToAsync(file, ct);
        }, maxRetries, cancellationToken);
        return existed ? ReplaceStatus.Updated : ReplaceStatus.Created;
    }

    /// <summary>Whether the file already holds exactly what the stream holds; only a seekable stream can be compared and put back.</summary>
    static bool SameContents(string path, Stream stream)
    {
        if (!stream.CanSeek) return false;
        var info = new FileInfo(path);
        if (info.Length != stream.Length - stream.Position) return false;
        var start = stream.Position;
        try
        {
            using var file = File.OpenRead(path);
            var a = new byte[81920];
            var b = new byte[81920];
            while (true)
            {
                var read = file.Read(a, 0, a.Length);
                if (read == 0) return true;
                var got = 0;
                while (got < read)
                {
                    var n = stream.Read(b, got, read - got);
                    if (n == 0) return false;
                    got += n;
                }
                if (!a.AsSpan(0, read).SequenceEqual(b.AsSpan(0, read))) return false;
            }
        }
        finally
        {
            stream.Position = start;
        }
    }

    public void CopyFile(string sourceFile, string destinationFile, int overwriteFileRetryAttempts = 3)
    {
        EnsureDirectoryExists(Path.GetDirectoryName(Path.GetFullPath(destinationFile))!);
        Retry(() => File.Copy(sourceFile, destinationFile, true), overwriteFileRetryAttempts);
    }

    public void CopyDirectory(string sourceDirectory, string targetDirectory, int overwriteFileRetryAttempts = 3)
    {
        EnsureDirectoryExists(targetDirectory);
        foreach (var file in Directory.EnumerateFiles(sourceDirectory))
            CopyFile(file, Path.Combine(targetDirectory, Path.GetFileName(file)), overwriteFileRetryAttempts);
        foreach (var directory in Directory.EnumerateDirectories(sourceDirectory))
            CopyDirectory(directory, Path.Combine(targetDirectory, Path.GetFileName(directory)), overwriteFileRetryAttempts);
    }

    public void MoveFile(string sourceFile, string destinationFile) => File.Move(sourceFile, destinationFile, true);

    public void MoveDirectory(string sourceDirectory, string destinationDirectory) => Directory.Move(sourceDirectory, destinationDirectory);

    public void DeleteFile(string path, DeletionOptions? options = null)
    {
        options ??= DeletionOptions.TryThreeTimes;
        Attempt(() =>
        {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }, options);
    }

    public Task DeleteFileAsync(string path, CancellationToken cancellationToken, DeletionOptions? options = null)
        => AttemptAsync(() =>
        {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }, options ?? DeletionOptions.TryThreeTimes, cancellationToken);

    public void DeleteDirectory(string path, DeletionOptions? options = null)
        => Attempt(() => DeleteDirectoryNow(path), options ?? DeletionOptions.TryThreeTimes);

    public Task DeleteDirectoryAsync(string path, CancellationToken cancellationToken, DeletionOptions? options = null)
        => AttemptAsync(() => DeleteDirectoryNow(path), options ?? DeletionOptions.TryThreeTimes, cancellationToken);

    static void DeleteDirectoryNow(string path)
    {
        if (!Directory.Exists(path)) return;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(path, true);
    }

    public void PurgeDirectory(string targetDirectory, DeletionOptions options)
        => PurgeDirectory(targetDirectory, CancellationToken.None, options).GetAwaiter().GetResult();

    public Task PurgeDirectory(string targetDirectory, CancellationToken cancellationToken, DeletionOptions options)
        => PurgeDirectory(targetDirectory, _ => true, d => Directory.EnumerateFiles(d), cancellationToken, options);

    /// <summary>
    /// Deletes the files that <paramref name="include"/> picks, in the order <paramref name="enumerateFiles"/>
    /// gives them, then the folders under the target that are left empty. The target itself stays.
    /// </summary>
    public async Task PurgeDirectory(string targetDirectory, Predicate<IFileInfo> include, Func<string, IEnumerable<string>> enumerateFiles, CancellationToken cancellationToken, DeletionOptions options)
    {
        if (!Directory.Exists(targetDirectory)) return;

        foreach (var file in enumerateFiles(targetDirectory).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (include(new FileInfoAdapter(new FileInfo(file))))
                await DeleteFileAsync(file, cancellationToken, options);
        }

        foreach (var directory in Directory.EnumerateDirectories(targetDirectory).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            await PurgeDirectory(directory, include, enumerateFiles, cancellationToken, options);
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                await DeleteDirectoryAsync(directory, cancellationToken, options);
        }
    }

    static void Attempt(Action action, DeletionOptions options)
    {
        for (var i = 1; ; i++)
        {
            try
            {
                action();
                return;
            }
            catch when (i < options.RetryAttempts)
            {
                Thread.Sleep(options.SleepBetweenAttempts);
            }
            catch when (!options.ThrowOnFailure)
            {
                return;
            }
        }
    }

    static async Task AttemptAsync(Action action, DeletionOptions options, CancellationToken cancellationToken)
    {
        for (var i = 1; ; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                action();
                return;
            }
            catch when (i < options.RetryAttempts)
            {
                await Task.Delay(options.SleepBetweenAttempts, cancellationToken);
            }
            catch when (!options.ThrowOnFailure)
            {
                return;
            }
        }
    }

    static void Retry(Action action, int attempts)
    {
        for (var i = 1; ; i++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException) when (i < attempts)
            {
                Thread.Sleep(RetryDelay * i);
            }
            catch (UnauthorizedAccessException) when (i < attempts)
            {
                Thread.Sleep(RetryDelay * i);
            }
        }
    }

    static async Task RetryAsync(Func<CancellationToken, Task> action, int attempts, CancellationToken cancellationToken)
    {
        for (var i = 1; ; i++)
        {
            try
            {
                await action(cancellationToken);
                return;
            }
            catch (IOException) when (i < attempts)
            {
                await Task.Delay(RetryDelay * i, cancellationToken);
            }
            catch (UnauthorizedAccessException) when (i < attempts)
            {
                await Task.Delay(RetryDelay * i, cancellationToken);
            }
        }
    }
}
