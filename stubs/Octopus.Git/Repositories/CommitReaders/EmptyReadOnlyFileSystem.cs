// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Repositories.CommitReaders;

/// <summary>
/// The files of a repository that has no commit yet: none.
/// </summary>
public class EmptyReadOnlyFileSystem : IReadOnlyFileSystem
{
    public Task<bool> FileExists(string name, CancellationToken cancellationToken) => Task.FromResult(false);

    public Task<string> GetFileText(string name, CancellationToken cancellationToken)
        => Task.FromException<string>(new FileNotFoundException($"Could not find file '{name}': the repository has no commits", name));

    public Task<Stream> GetFileStream(string name, CancellationToken cancellationToken)
        => Task.FromException<Stream>(new FileNotFoundException($"Could not find file '{name}': the repository has no commits", name));

    public Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken) => Task.FromResult(Array.Empty<TextFile>());

    public Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken)
        => Task.FromResult(new ListFilePathsResult(Array.Empty<string>(), Array.Empty<string>()));
}
