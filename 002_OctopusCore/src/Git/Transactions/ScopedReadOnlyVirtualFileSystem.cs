/*
 * Wraps a read-only file system and prefixes file and folder paths with the Git base path before
 * delegating, so callers can pass paths relative to that base.
 */
using Octopus.Core.Git.Repositories;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Transactions;

public class ScopedReadOnlyVirtualFileSystem : IReadOnlyFileSystem
{
    readonly GitBasePath basePath;
    readonly IReadOnlyFileSystem inner;

    public ScopedReadOnlyVirtualFileSystem(GitBasePath basePath, IReadOnlyFileSystem inner)
    {
        this.basePath = basePath;
        this.inner = inner;
    }

    public async Task<bool> FileExists(string name, CancellationToken cancellationToken)
    {
        return await inner.FileExists(GetFileName(name), cancellationToken);
    }

    public async Task<string> GetFileText(string name, CancellationToken cancellationToken)
    {
        return await inner.GetFileText(GetFileName(name), cancellationToken);
    }

    public async Task<Stream> GetFileStream(string name, CancellationToken cancellationToken)
    {
        return await inner.GetFileStream(GetFileName(name), cancellationToken);
    }

    public async Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken)
    {
        return await inner.GetFilesTextForPath(GetFileName(path), cancellationToken);
    }

    public async Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken)
    {
        // Listing is passed through without scoping, so it returns the inner system's paths
        // unchanged.
        return await inner.ListAllFilePaths(cancellationToken);
    }

    string GetFileName(string name)
    {
        // A null base path leaves names untouched. Otherwise CombineGitPath joins the name onto
        // the base path.
        if (basePath is null)
        {
            return name;
        }

        return basePath.CombineGitPath(name);
    }
}
