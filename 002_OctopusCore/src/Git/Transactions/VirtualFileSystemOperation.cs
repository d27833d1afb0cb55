/*
 * Holds uncommitted file changes as an overlay on another read-only file system. Written content
 * sits in a dictionary and deletions in a set, and each read checks removals, then writes, then
 * the inner system. Layers can be stacked because each one is itself an IReadOnlyFileSystem. Once
 * Complete is called, WriteFile and DeleteFile throw, but reads and GetChanges still work, so a
 * frozen layer can be kept and turned into a change set.
 */
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Transactions;

public class VirtualFileSystemOperation : IVirtualFileSystemOperation, IReadWriteVirtualFileSystem, IReadOnlyFileSystem
{
    readonly IReadOnlyFileSystem inner;
    bool isComplete;

    /// <summary>
    /// A name is never in both collections: WriteFile takes it out of removedFiles, and DeleteFile
    /// takes it out of modifiedFiles.
    /// </summary>
    readonly HashSet<string> removedFiles = [];
    readonly IDictionary<string, string> modifiedFiles = new Dictionary<string, string>();

    public VirtualFileSystemOperation(IReadOnlyFileSystem inner)
    {
        this.inner = inner;
    }

    public async Task<bool> FileExists(string name, CancellationToken cancellationToken)
    {
        // A removal in this layer wins over the inner system, where the file may still exist.
        if (removedFiles.Contains(name))
        {
            return false;
        }

        var fileExists = modifiedFiles.ContainsKey(name);
        if (!fileExists)
        {
            fileExists = await inner.FileExists(name, cancellationToken);
        }

        return fileExists;
    }

    public async Task<string> GetFileText(string name, CancellationToken cancellationToken)
    {
        return await GetFileContent(name, modifiedContent => modifiedContent, inner.GetFileText, cancellationToken);
    }

    /// <summary>
    /// Merges the inner directory listing with this layer. Files removed here are dropped, files
    /// written here replace inner versions, and new ones are added, all sorted by name. For
    /// example, inner a.ocl and b.ocl, with b.ocl deleted and c.ocl written, gives a.ocl and c.ocl.
    /// </summary>
    public async Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken)
    {
        var removedFilesAtPath = removedFiles.Where(f => FileIsOnPath(path, f))
            .Select(GetFileNameFromPath)
            .ToArray();

        var modifiedFilesAtPath = modifiedFiles.Where(f => FileIsOnPath(path, f.Key))
            .ToDictionary(f => GetFileNameFromPath(f.Key), f => f.Value);

        var existingFilesAtPath = (await inner.GetFilesTextForPath(path, cancellationToken))
            .Where(f => !removedFilesAtPath.Contains(f.Name) && !modifiedFilesAtPath.Keys.Contains(f.Name));

        // Return all the existing files and the modified files
        return existingFilesAtPath
            .Concat(modifiedFilesAtPath.Select(f => new TextFile(f.Key, f.Value)))
            .OrderBy(f => f.Name)
            .ToArray();
    }

    bool FileIsOnPath(string path, string file)
    {
        // Only direct children count: "a/b" is on path "a", but "a/b/c" is not. The path is
        // matched together with its separator, so a sibling such as "ab" is not on path "a".
        var prefix = path.Length == 0 || path.EndsWith('/') ? path : path + "/";
        return file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               !file[prefix.Length..].Contains('/');
    }

    /// <summary>
    /// Takes the text after the last '/', or the whole string when there is no '/'.
    /// </summary>
    string GetFileNameFromPath(string file)
    {
        return file.Split('/').Last();
    }

    public async Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken)
    {
        // Return all the existing files that have not been removed
        var inputFiles = await inner.ListAllFilePaths(cancellationToken);
        // Only removals are applied here. Files written only in this layer do not appear in the
        // listing.
        return new(inputFiles.Files.Where(f => !removedFiles.Contains(f)).ToArray(), inputFiles.SkippedSubmodules);
    }

    public async Task<Stream> GetFileStream(string name, CancellationToken cancellationToken)
    {
        // Written content is served as a new UTF-8 MemoryStream. Otherwise the inner system's
        // stream is returned.
        return await GetFileContent(name, modifiedContent => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(modifiedContent)), inner.GetFileStream, cancellationToken);
    }

    public async Task WriteFile(string name, string content, CancellationToken cancellationToken)
    {
        AssertCanModify();

        // Writing a file cancels any pending deletion of it.
        removedFiles.Remove(name);

        // Content equal to the inner file is not kept as a change, and any earlier pending write
        // is dropped, so writing back the original text undoes a modification. New or different
        // content is stored and overwrites any previous write.
        var exists = await inner.FileExists(name, cancellationToken);

        if (exists)
        {
            exists = (await inner.GetFileText(name, cancellationToken)).Equals(content);
        }

        if (exists)
        {
            if (modifiedFiles.ContainsKey(name))
            {
                modifiedFiles.Remove(name);
            }
        }
        else
        {
            modifiedFiles[name] = content;
        }
    }

    public async Task DeleteFile(string fileName, CancellationToken cancellationToken)
    {
        AssertCanModify();

        // If the file was added or modified in this file system operation, remove it.
        if (modifiedFiles.ContainsKey(fileName))
        {
            modifiedFiles.Remove(fileName);
        }

        // If the file exists in the parent file system, then we need to remember it was removed.
        if (await inner.FileExists(fileName, cancellationToken))
        {
            removedFiles.Add(fileName);
        }
    }

    /// <summary>
    /// This cannot be undone. After it, the layer only serves reads and change listings.
    /// </summary>
    public void Complete()
    {
        isComplete = true;
    }

    /// <summary>
    /// False when every write matched the inner content and every delete targeted a file the inner
    /// system did not have.
    /// </summary>
    public bool HasChanges()
    {
        var (modified, deleted) = GetChanges();

        return deleted.Any() || modified.Any();
    }

    public (
        (string Path, string Data)[] modified,
        string[] removed
    ) GetChanges()
    {
        // The entries come in dictionary order, which is not sorted.
        var modified = modifiedFiles.Select(pair => (pair.Key, pair.Value)).ToArray();
        var removed = removedFiles.ToArray();

        return (modified, removed);
    }

    void AssertCanModify()
    {
        if (isComplete)
        {
            throw new InvalidOperationException("Can not modify a completed file system operation");
        }
    }

    /// <summary>
    /// Shared lookup for text and stream reads. A removed name throws FileNotFoundException, and a
    /// written name is converted by handleModifiedContent. Otherwise the inner file is read after
    /// an existence check, which throws FileNotFoundException carrying the name when the file is
    /// missing.
    /// </summary>
    async Task<T> GetFileContent<T>(string name, Func<string, T> handleModifiedContent, Func<string, CancellationToken, Task<T>> handleOriginalContent, CancellationToken cancellationToken)
    {
        if (removedFiles.Contains(name))
        {
            throw new FileNotFoundException("File '" + name + "' has been removed during the current transaction", name);
        }

        if (modifiedFiles.TryGetValue(name, out var modifiedContent))
        {
            return handleModifiedContent(modifiedContent);
        }

        if (!await inner.FileExists(name, cancellationToken))
        {
            throw new FileNotFoundException("Could not find file '" + name + "'", name);
        }

        return await handleOriginalContent(name, cancellationToken);
    }
}
