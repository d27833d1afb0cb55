using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Octopus.Core.Packages.PackageConversion.Archives
{
    /// <summary>
    /// Rewrites zip archives in place, or into tar archives for targets that unpack with tar.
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

        /// <summary>
        /// Writes every entry of the zip read from <paramref name="zipStream"/> into a gzipped tar
        /// on <paramref name="destination"/>, under the same names and modification times. The zip
        /// stream is closed after; the destination is left open for the caller.
        /// </summary>
        public static void ConvertZipToTarGz(Stream zipStream, Stream destination)
        {
            using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read);
            using var gzip = new GZipStream(destination, CompressionLevel.Fastest, leaveOpen: true);
            CreateTarArchiveFromEntries(zip.Entries, gzip);
        }

        /// <summary>
        /// Writes the given zip entries into an uncompressed tar on <paramref name="destination"/>,
        /// under their full names; folder entries (names ending in '/') become tar folders. The
        /// destination is left open for the caller.
        /// </summary>
        public static void CreateTarArchiveFromEntries(IEnumerable<ZipArchiveEntry> entries, Stream destination)
        {
            using var writer = new TarWriter(destination, TarEntryFormat.Gnu, leaveOpen: true);
            foreach (var entry in entries)
            {
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    writer.WriteEntry(new GnuTarEntry(TarEntryType.Directory, entry.FullName) { ModificationTime = entry.LastWriteTime });
                    continue;
                }

                using var content = entry.Open();
                writer.WriteEntry(new GnuTarEntry(TarEntryType.RegularFile, entry.FullName)
                {
                    ModificationTime = entry.LastWriteTime,
                    DataStream = content
                });
            }
        }
    }
}
