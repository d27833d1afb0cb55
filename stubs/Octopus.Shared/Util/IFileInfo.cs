// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>What the cache cleaners read about one file.</summary>
public interface IFileInfo
{
    string FullPath { get; }
    string Extension { get; }
    long Length { get; }
    DateTime LastAccessTimeUtc { get; }
    DateTime LastWriteTimeUtc { get; }
}

/// <summary>An <see cref="IFileInfo"/> read from the disk.</summary>
public class FileInfoAdapter : IFileInfo
{
    readonly FileInfo info;

    public FileInfoAdapter(FileInfo info)
    {
        this.info = info;
    }

    public string FullPath => info.FullName;
    public string Extension => info.Extension;
    public long Length => info.Length;
    public DateTime LastAccessTimeUtc => info.LastAccessTimeUtc;
    public DateTime LastWriteTimeUtc => info.LastWriteTimeUtc;
}
