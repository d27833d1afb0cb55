// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Git.Repositories;

public static class GitPathExtensionMethods
{
    /// <summary>
    /// Joins a repository path and a name with one forward slash, as paths inside a git tree use
    /// (never the platform's separator); an empty base path gives the name alone.
    /// </summary>
    public static string CombineGitPath(this string basePath, string path)
    {
        var left = basePath.Replace('\\', '/').TrimEnd('/');
        var right = path.Replace('\\', '/').TrimStart('/');
        if (left.Length == 0)
            return right;
        if (right.Length == 0)
            return left;
        return left + "/" + right;
    }
}
