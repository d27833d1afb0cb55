using System.IO;
using CalvaDor.MessageContracts.Git;
using Octopus.Git.Repositories;

namespace Octopus.Core.Git.Repositories
{
    public static class GitBasePathExtensionMethods
    {
        public static string Combine(this GitBasePath gitBasePath,
            string path)
            => gitBasePath.Value.CombineLibGit2(path);

        /// <summary>
        /// Joins the base path and a path inside it with one forward slash, as git tree paths use.
        /// </summary>
        public static string CombineGitPath(this GitBasePath gitBasePath, string path)
            => gitBasePath.Value.CombineGitPath(path);

        /// <summary>
        /// Joins the paths with the OS separator, then converts every separator to '/'. For
        /// example, on Windows "C:\\repo" and "a" give "C:/repo/a".
        /// </summary>
        public static string CombineLibGit2(this string basePath, string path)
        {
            var unixPathSeparatorCharacter = '/';
            return Path.Combine(basePath, path).Replace(Path.DirectorySeparatorChar, unixPathSeparatorCharacter);
        }
    }
}
