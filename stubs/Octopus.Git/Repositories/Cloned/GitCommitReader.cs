// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using System.Text;
using LibGit2Sharp;

namespace Octopus.Git.Repositories.Cloned;

/// <summary>
/// Reads the files of one commit straight from the object database of a local clone (no checkout).
/// Text is read as UTF-8.
/// </summary>
public class GitCommitReader : IReadOnlyFileSystem
{
    readonly Repository repository;
    readonly Commit commit;

    public GitCommitReader(Repository repository, Commit commit)
    {
        this.repository = repository;
        this.commit = commit;
    }

    public Task<bool> FileExists(string name, CancellationToken cancellationToken)
        => Task.FromResult(FindBlob(name) is not null);

    public Task<string> GetFileText(string name, CancellationToken cancellationToken)
    {
        var blob = FindBlob(name) ?? throw NotFound(name);
        return Task.FromResult(blob.GetContentText(Encoding.UTF8));
    }

    public Task<Stream> GetFileStream(string name, CancellationToken cancellationToken)
    {
        var blob = FindBlob(name) ?? throw NotFound(name);
        var copy = new MemoryStream();
        using (var content = blob.GetContentStream())
            content.CopyTo(copy);
        copy.Position = 0;
        return Task.FromResult<Stream>(copy);
    }

    public Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken)
    {
        var folder = Normalise(path);
        var tree = folder.Length == 0 ? commit.Tree : (commit.Tree[folder]?.Target as Tree);
        if (tree is null)
            return Task.FromResult(Array.Empty<TextFile>());

        var files = tree.Where(e => e.TargetType == TreeEntryTargetType.Blob)
                        .Select(e => new TextFile(e.Name, ((Blob)e.Target).GetContentText(Encoding.UTF8)))
                        .OrderBy(f => f.Name, StringComparer.Ordinal)
                        .ToArray();
        return Task.FromResult(files);
    }

    public Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken)
    {
        var files = new List<string>();
        var submodules = new List<string>();
        Walk(commit.Tree, files, submodules, cancellationToken);
        return Task.FromResult(new ListFilePathsResult(files.ToArray(), submodules.ToArray()));
    }

    static void Walk(Tree tree, List<string> files, List<string> submodules, CancellationToken cancellationToken)
    {
        foreach (var entry in tree)
        {
            cancellationToken.ThrowIfCancellationRequested();
            switch (entry.TargetType)
            {
                case TreeEntryTargetType.Blob:
                    files.Add(entry.Path.Replace('\\', '/'));
                    break;
                case TreeEntryTargetType.Tree:
                    Walk((Tree)entry.Target, files, submodules, cancellationToken);
                    break;
                case TreeEntryTargetType.GitLink:
                    submodules.Add(entry.Path.Replace('\\', '/'));
                    break;
            }
        }
    }

    Blob? FindBlob(string name)
    {
        var path = Normalise(name);
        if (path.Length == 0)
            return null;
        var entry = commit.Tree[path];
        return entry?.TargetType == TreeEntryTargetType.Blob ? (Blob)entry.Target : null;
    }

    static string Normalise(string path) => path.Replace('\\', '/').Trim('/');

    FileNotFoundException NotFound(string name)
        => new($"Could not find file '{name}' in commit {commit.Sha}", name);
}
