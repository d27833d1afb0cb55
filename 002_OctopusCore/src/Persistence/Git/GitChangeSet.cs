/*
 * Holds the content of one Git commit: files to write with their new text, paths to delete, the
 * commit description and whether the system authored it.
 */
namespace Octopus.Core.Persistence.Git;

public class GitChangeSet
{
    public GitChangeSet((string Path, string Data)[] modified, string[] removed, string description,
        bool authoredBySystem)
    {
        Modified = modified;
        Removed = removed;
        Description = description;
        AuthoredBySystem = authoredBySystem;
    }

    public (string Path, string Data)[] Modified { get; }
    public string[] Removed { get; }
    public string Description { get; }
    public bool AuthoredBySystem { get; }
}
