using System.IO;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories
{
    public static class GitBasePathExtensionMethods
    {
        public static string Combine(this GitBasePath gitBasePath,
            string path)
            => gitBasePath.Value.CombineLibGit2(path);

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
