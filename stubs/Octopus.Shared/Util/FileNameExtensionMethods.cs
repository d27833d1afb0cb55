// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

public static class FileNameExtensionMethods
{
    /// <summary>
    /// Drops every character that may not stand in a file name or path on this machine, as
    /// IOctopusFileSystem.RemoveInvalidFileNameChars does, for names built before a file system is at hand.
    /// </summary>
    public static string RemoveInvalidFileNameChars(this string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var invalid = Path.GetInvalidFileNameChars().Concat(Path.GetInvalidPathChars()).ToHashSet();
        return new string(path.Where(c => !invalid.Contains(c)).ToArray());
    }
}
