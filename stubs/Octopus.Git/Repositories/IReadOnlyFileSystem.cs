// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Repositories;

/// <summary>
/// Reads the files of one commit. Paths use '/' and are relative to the repository root.
/// </summary>
public interface IReadOnlyFileSystem
{
    Task<bool> FileExists(string name, CancellationToken cancellationToken);

    /// <summary>Throws FileNotFoundException when there is no such file.</summary>
    Task<string> GetFileText(string name, CancellationToken cancellationToken);

    /// <summary>Throws FileNotFoundException when there is no such file.</summary>
    Task<Stream> GetFileStream(string name, CancellationToken cancellationToken);

    /// <summary>The files directly in the folder (not in its sub-folders), by file name.</summary>
    Task<TextFile[]> GetFilesTextForPath(string path, CancellationToken cancellationToken);

    /// <summary>Every file path of the commit; submodules are not entered but named apart.</summary>
    Task<ListFilePathsResult> ListAllFilePaths(CancellationToken cancellationToken);
}

/// <summary>A file's name (without its folder) and its text.</summary>
public record TextFile(string Name, string Contents);

public record ListFilePathsResult(string[] Files, string[] SkippedSubmodules);
