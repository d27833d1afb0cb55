using System.IO;

namespace Octopus.Core.Util;

/// <summary>
/// Converts configured paths between their stored form, relative to a root directory where they
/// lie under it, and their absolute form. Uses the same rules as HomeDirectoryPathConverter, with
/// the root given by the caller.
/// </summary>
public static class PathConverter
{
    public static string MakeRelative(string rootPath, string path)
    {
        // The trailing separator stops root "C:\Octopus" from matching "C:\OctopusOther\x".
        var root = rootPath.EndsWith(Path.DirectorySeparatorChar.ToString())
            ? rootPath
            : rootPath + Path.DirectorySeparatorChar;
        // Matching ignores case; paths outside the root come back unchanged.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return path;
        return path.Substring(root.Length);
    }

    public static string MakeAbsolute(string rootPath, string path)
    {
        // On Windows, "\\" and ":\" mark a path as absolute. Elsewhere, "/" and "~/" do.
        if (OperatingSystem.IsWindows()
            ? path.StartsWith(@"\\") || path.Contains(@":\")
            : path.StartsWith("~/") || path.StartsWith("/"))
        {
            return path;
        }

        return Path.Combine(rootPath, path);
    }
}
