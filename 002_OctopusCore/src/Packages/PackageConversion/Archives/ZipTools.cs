using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Octopus.Core.Packages.PackageConversion.Archives
{
    /// <summary>
    /// Rewrites zip archives in place.
    /// </summary>
    public static class ZipTools
    {
        /// <summary>
        /// When every entry of the zip at <paramref name="zipFilePath"/> sits under one top-level
        /// folder (as in an archive of a repository), the zip is rewritten with that folder removed,
        /// so its contents are at the root. Any other zip is left as it is.
        /// </summary>
        public static void DeNestContents(string zipFilePath)
        {
            var tempFilePath = zipFilePath + ".denest";
            using (var source = ZipFile.OpenRead(zipFilePath))
            {
                var topLevelNames = source.Entries
                    .Select(e => e.FullName.Split('/', 2)[0])
                    .Distinct()
                    .ToArray();
                // A single top-level name with nothing under it is a file, not a folder.
                if (topLevelNames.Length != 1 || source.Entries.All(e => !e.FullName.Contains('/')))
                    return;

                var prefix = topLevelNames[0] + "/";
                using var target = ZipFile.Open(tempFilePath, ZipArchiveMode.Create);
                foreach (var entry in source.Entries)
                {
                    var name = entry.FullName.Substring(prefix.Length);
                    if (name.Length == 0)
                        continue;

                    var newEntry = target.CreateEntry(name, CompressionLevel.Optimal);
                    newEntry.LastWriteTime = entry.LastWriteTime;
                    // Folder entries (names ending in '/') carry no content.
                    if (name.EndsWith("/", StringComparison.Ordinal))
                        continue;

                    using var input = entry.Open();
                    using var output = newEntry.Open();
                    input.CopyTo(output);
                }
            }

            File.Move(tempFilePath, zipFilePath, overwrite: true);
        }
    }
}
