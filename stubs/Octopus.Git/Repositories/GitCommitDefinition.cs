// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Repositories;

/// <summary>
/// One commit to make: the files to write (path and text) and to remove, its message, its author
/// and its committer.
/// </summary>
public class GitCommitDefinition
{
    public GitCommitDefinition(IEnumerable<(string Path, string Data)> modified, IEnumerable<string> removed, string description, CommitAuthor author, CommitAuthor committer)
    {
        Modified = modified.ToArray();
        Removed = removed.ToArray();
        Description = description;
        Author = author;
        Committer = committer;
    }

    public (string Path, string Data)[] Modified { get; }

    public string[] Removed { get; }

    public string Description { get; }

    public CommitAuthor Author { get; }

    public CommitAuthor Committer { get; }

    public bool HasChanges() => Modified.Length > 0 || Removed.Length > 0;
}
