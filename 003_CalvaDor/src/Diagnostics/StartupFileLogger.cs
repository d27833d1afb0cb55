/*
 * Checks at startup, on Windows only, that the executable's directory matches the JSON manifest
 * shipped beside it, and logs what it finds. The manifest and a recursive scan of that directory
 * both become FileInOctopusDirectory records keyed by a relative, forward-slash path. Three
 * comparisons follow: manifest entries with no file, files whose version differs from the
 * manifest, and files that are in neither the manifest nor a short allow-list. Short PASS/FAIL
 * lines go to the main logger, and the detailed tables built by FormatTable go only to the
 * log-file logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared;
using Octopus.Shared.Links;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Diagnostics
{
    public static class StartupFileLogger
    {
        /// <summary>
        /// Nothing is thrown to the caller except ControlledFailureException. Any other failure,
        /// including a manifest or timestamp that cannot be parsed, becomes a single warning in the
        /// log file.
        /// </summary>
        public static void EnsureExpectedFilesExistInOctopusDirectory(string exePath, string homePath, IOctopusFileSystem fileSystem, ILogger logger, ILogFileOnlyLogger logFileOnlyLogger)
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return;

                logger.Information("Verifying Octopus directory contents...");

                var directoryWithFiles = Path.GetDirectoryName(exePath);
                // This is the parent of homePath, not homePath itself.
                var homeDirectory = Path.GetDirectoryName(homePath);

                // If the home directory sits under the binaries directory, the recursive scan
                // would pick up home contents as extra files, so the check stops after the
                // warning.
                if (homeDirectory.StartsWith(directoryWithFiles, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Warning("It looks like your home directory ({HomeDirectory:l}) is located inside your Octopus binaries directory ({ExeDirectory:l}).", homeDirectory, directoryWithFiles);
                    logger.Warning("Please relocate your Octopus home directory by following the instructions at {Link:l}.", OctoLink.Create("MovingOctopusComponents"));
                    return;
                }

                logFileOnlyLogger.Information("Octopus directory is '" + directoryWithFiles + "'");

                // An empty array means the manifest file does not exist, so there is nothing to
                // compare against.
                var expectedFiles = GetExpectedFiles(directoryWithFiles, fileSystem);
                if (!EnumerableExtensions.Any(expectedFiles))
                {
                    logger.Warning("Manifest file not found - unable to verify files in Octopus directory");
                    return;
                }

                // Every file under the directory, including subfolders, is listed, and each name
                // is made relative to the directory.
                var foundFiles = GetFilesInOctopusDirectory(directoryWithFiles, fileSystem);

                //now compare
                var filesNotFound = expectedFiles
                    .Where(expectedFile => foundFiles.All(foundFile => !string.Equals(expectedFile.Name, foundFile.Name, StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                // A manifest entry counts as missing when no scanned file has the same name,
                // ignoring case.
                if (EnumerableExtensions.Any(filesNotFound))
                {
                    logger.Warning(" - FAIL: Files required to successfully run were not found.");
                    logger.Warning("To get your CalvaDor back up and running, please re-run the installer for this version of CalvaDor.");
                    logger.Warning("If this issue persists, try disabling your anti-virus and re-installing - we sometimes find overzealous anti-virus software can lock or quarantine necessary files.");
                    logger.Warning("If neither of these options works, please contact support@vendor.example with a copy of your CalvaDor log files so we can help you get back up and running.");
                    logFileOnlyLogger.Warning("Missing files detected in Octopus directory:" + Environment.NewLine + FormatTable(filesNotFound));
                }
                else
                {
                    logger.Information(" - PASS: All expected files successfully found in Octopus directory");
                }

                // We should always be able to compare like-for-like, but just in case..
                var filesWithChangedVersions = expectedFiles
                    .Select(expectedFile => new { ExpectedFile = expectedFile, FoundFile = foundFiles.FirstOrDefault(foundFile => string.Equals(expectedFile.Name, foundFile.Name, StringComparison.OrdinalIgnoreCase)) })
                    .Where(x => x.FoundFile != null)
                    .Where(x => !x.ExpectedFile.Equals(x.FoundFile))
                    .Select(x => x.ExpectedFile.DescribeDifferences(x.FoundFile))
                    .ToArray();

                // Only names present on both sides are compared. Equals checks name and version
                // but not LastModified, so a timestamp difference alone never flags a file. Each
                // flagged pair becomes one row from DescribeDifferences, called on the manifest
                // entry with the scanned file as the argument.
                if (EnumerableExtensions.Any(filesWithChangedVersions))
                {
                    logger.Warning(" - FAIL: Found version mismatch in files required to successfully run CalvaDor.");
                    logger.Warning("Please consider re-running the installer for this version of CalvaDor.");
                    logger.Warning("If this does not work, please contact support@vendor.example with a copy of your CalvaDor log files so we can help.");
                    logFileOnlyLogger.Warning("Version mismatch detected in Octopus directory:" + Environment.NewLine + FormatTable(filesWithChangedVersions));
                }
                else
                {
                    logger.Information(" - PASS: All files in the Octopus directory have the expected version");
                }

                //then let's look for unexpected files...
                var extraFiles = foundFiles.Where(foundFile => !AllowedFiles(foundFile.Name)).Where(foundFile => expectedFiles.All(expectedFile => !string.Equals(expectedFile.Name, foundFile.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
                // An extra file is one that is on disk, not exempted by AllowedFiles, and not
                // named in the manifest.
                if (EnumerableExtensions.Any(extraFiles))
                {
                    logger.Warning(" - FAIL: {Length} extra file(s) detected in the Octopus directory", extraFiles.Length);
                    logFileOnlyLogger.Warning("Extra files under Octopus directory:" + Environment.NewLine + FormatTable(extraFiles));
                }
                else
                {
                    logger.Information(" - PASS: No extra files found in Octopus directory");
                }
            }
            catch (Exception ex) when (ex is not ControlledFailureException)
            {
                logFileOnlyLogger.Warning("Unexpected exception verifying the CalvaDor directory contents for " + exePath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Each column is as wide as its longest value or its header, whichever is longer. For
        /// example, names "a.dll" and "bin/core.dll" give a width of max(12, 8) = 12. The array
        /// must not be empty because Max throws on an empty sequence; every caller checks Any
        /// first. A null Version counts as width 0 and prints as blank.
        /// </summary>
        static string FormatTable(FileInOctopusDirectory[] filesFound)
        {
            var sb = new StringBuilder();
            var headers = new[] { "Filename", "Last Modified", "Version" };
            int[] columnLengths =
            [
                Math.Max(filesFound.Max(x => x.Name.Length), headers[0].Length),
                Math.Max(filesFound.Max(x => x.LastModified.Length), headers[1].Length),
                Math.Max(filesFound.Max(x => x.Version?.Length ?? 0), headers[2].Length)
            ];
            // The same divider is written under the header and after the last row.
            var divider = $"|-{new string('-', columnLengths[0])}-+-{new string('-', columnLengths[1])}-+-{new string('-', columnLengths[2])}-|";
            sb.AppendLine($"| {headers[0].PadRight(columnLengths[0])} | {headers[1].PadRight(columnLengths[1])} | {headers[2].PadRight(columnLengths[2])} |");
            sb.AppendLine(divider);
            foreach (var fileInOctopusDirectory in filesFound)
            {
                sb.AppendLine($"| {fileInOctopusDirectory.Name.PadRight(columnLengths[0])} | {fileInOctopusDirectory.LastModified.PadRight(columnLengths[1])} | {(fileInOctopusDirectory.Version ?? "").PadRight(columnLengths[2])} |");
            }

            sb.AppendLine(divider);
            return sb.ToString();
        }

        /// <summary>
        /// Used both for manifest entries, deserialized from JSON by property name, and for scanned
        /// files. Name is the path relative to the executable's directory.
        /// </summary>
        class FileInOctopusDirectory
        {
            public string Name { get; set; }
            public string LastModified { get; set; }
            public string Version { get; set; }

            /// <summary>
            /// The name is compared ignoring case, and Version by exact string equality;
            /// LastModified is not compared.
            /// </summary>
            protected bool Equals(FileInOctopusDirectory other)
            {
                return string.Equals(Name, other.Name, StringComparison.CurrentCultureIgnoreCase) && Version == other.Version;
            }

            /// <summary>
            /// The timestamps must be strictly less than 10 seconds apart in either direction. For
            /// example, 12:00:00 against 12:00:09 is close enough, but against 12:00:10 it is not.
            /// </summary>
            bool IsCloseEnough(FileInOctopusDirectory other)
            {
                // Parse throws on text it cannot read; inside the startup check, that exception
                // reaches the outer catch.
                var thisFileTime = DateTimeOffset.Parse(LastModified);
                var thatFileTime = DateTimeOffset.Parse(other.LastModified);

                return thisFileTime < thatFileTime.AddSeconds(10d) && thisFileTime > thatFileTime.AddSeconds(-10d);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((FileInOctopusDirectory)obj);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(Name, LastModified, Version);
            }

            /// <summary>
            /// Builds a display row that keeps this record's values. Where the other record
            /// differs, it appends "(expected &lt;other's value&gt;)". Timestamps use the 10-second
            /// tolerance, and versions use exact equality.
            /// </summary>
            public FileInOctopusDirectory DescribeDifferences(FileInOctopusDirectory other)
            {
                return new FileInOctopusDirectory
                {
                    Name = Name,
                    LastModified = IsCloseEnough(other) ? LastModified : (LastModified + " (expected " + other.LastModified + ")"),
                    Version = Version == other.Version ? Version : (Version + " (expected " + other.Version + ")")
                };
            }
        }

        static FileInOctopusDirectory[] GetExpectedFiles(string directory, IOctopusFileSystem fileSystem)
        {
            var manifestFilePath = Path.Combine(directory, "CalvaDor.manifest");
            if (!fileSystem.FileExists(manifestFilePath))
                return [];


            // The manifest is expected to hold a JSON array of objects with Name, LastModified and
            // Version.
            var filesFound = JsonConvert.DeserializeObject<FileInOctopusDirectory[]>(fileSystem.ReadFile(manifestFilePath));
            return filesFound;
        }

        static FileInOctopusDirectory[] GetFilesInOctopusDirectory(string directory, IOctopusFileSystem fileSystem)
        {
            var filesFound = fileSystem.EnumerateFilesRecursively(directory, "*.*").ToArray();

            // Both the root and every scanned path are switched to forward slashes, so the root
            // can be stripped from each path by plain string replacement.
            var directoryWithSlashesReplaced = directory.Replace("\\", "/");

            return filesFound
                .Select(file => Map(fileSystem, file, directoryWithSlashesReplaced))
                .ToArray();
        }

        static FileInOctopusDirectory Map(IOctopusFileSystem fileSystem, string file, string directoryWithSlashesReplaced)
        {
            // For example, root "C:\App" and file "C:\App\bin\x.dll" become "C:/App/bin/x.dll",
            // then "/bin/x.dll", then "bin/x.dll". Manifest names must use this same form to
            // match.
            var name = file
                .Replace("\\", "/")
                .Replace(directoryWithSlashesReplaced, "")
                .TrimStart('/');
            // The UTC write time is formatted with "s", the sortable year-to-seconds form with no
            // offset, so IsCloseEnough can parse it back.
            return new FileInOctopusDirectory
            {
                Name = name,
                LastModified = fileSystem.GetFileLastWriteTimeUtc(file).ToString("s"),
                Version = GetVersion(file, fileSystem)
            };
        }

        /// <summary>
        /// A missing version becomes an empty string, and a failure while reading it becomes
        /// "unknown". The scan itself therefore never fails on one unreadable file.
        /// </summary>
        static string GetVersion(string fileName, IOctopusFileSystem fileSystem)
        {
            try
            {
                var file = fileSystem.GetFileVersion(fileName) ?? "";
                return file;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// The names are lowered with the invariant culture, so the match ignores case. Because
        /// scanned names carry their subfolder path, only files at the top of the directory can
        /// match these entries.
        /// </summary>
        internal static bool AllowedFiles(string fileName)
        {
            switch (fileName.ToLowerInvariant())
            {
                case "octopus.server.manifest":
                case "calvador.manifest":
                case "octopus.server.exe.user.nlog":
                    return true;
                default: return false;
            }
        }
    }
}
