/*
 * Directory helpers: building a child path, and recursively totalling the bytes of every file
 * beneath a directory. Entries that disappear while the tree is walked are skipped, and a missing
 * root yields 0 rather than an exception.
 */
using System.IO;

namespace Octopus.Core.Extensions
{
    public static class DirectoryInfoExtensionMethods
    {
        public static DirectoryInfo Combine(this DirectoryInfo directoryInfo, string childDirectoryName)
        {
            return new DirectoryInfo(Path.Combine(directoryInfo.FullName, childDirectoryName));
        }
        
        public static ulong GetSpaceUsed(this DirectoryInfo directory)
        {
            if (!directory.Exists)
                return 0;
            ulong used = 0;
            try
            {
                foreach (var file in directory.GetFiles())
                    try
                    {
                        // A file deleted between listing and reading its length is skipped instead
                        // of failing the total.
                        used += (ulong) file.Length;
                    }
                    catch (FileNotFoundException)
                    {
                    }
                foreach (var dir in directory.GetDirectories())
                    used += dir.GetSpaceUsed();
            }
            catch (DirectoryNotFoundException)
            {
                // If this directory itself vanishes during enumeration, its partial sum is
                // discarded and 0 is returned.
                return 0;
            }
            return used;
        }
    }
}
