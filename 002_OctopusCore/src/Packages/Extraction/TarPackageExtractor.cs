/*
 * Extracts tar archives and identifies them, preferring Helm chart metadata over the file name.
 * Install streams every entry to the target directory and counts files through the base
 * ProcessEvent. GetMetadata first scans the archive for a Chart.yaml and falls back to
 * SimplePackageExtractor's file-name parsing when none is found or reading fails.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Readers.Tar;
using YamlDotNet.Serialization;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Packages.Extraction
{
    public class TarPackageExtractor : SimplePackageExtractor
    {
        readonly IOctopusFileSystem fileSystem;

        public TarPackageExtractor(IOctopusFileSystem fileSystem) : base(fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Matching in the base class ignores case, so '.tar.Z' also matches a name ending in
        /// '.tar.z'.
        /// </summary>
        public override string[] SupportedExtensions => new[]
        {
             ".tar",
             ".tgz",
             ".tar.gz",
             ".tar.Z",
             ".tar.bz2",              
             ".tar.bz",
             ".tbz"             
        };

        public override async Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            await using var packageStream = new FileStream(packageFile, FileMode.Open, FileAccess.Read);
            return await Install(packageStream, directory, log, suppressNestedScriptWarning, cancellationToken);
        }

        /// <summary>
        /// Cancellation is checked before each entry. ExtractFullPath keeps the entry's folders
        /// under the target directory, and Overwrite replaces files already there. The result
        /// counts file entries only.
        /// </summary>
        public override async Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            var files = 0;
            await using var reader = await TarReader.OpenAsyncReader(packageStream, cancellationToken: cancellationToken);
            while (await reader.MoveToNextEntryAsync(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                ProcessEvent(ref files, reader.Entry.Key, reader.Entry.IsDirectory, suppressNestedScriptWarning, log);
                await reader.WriteEntryToDirectoryAsync(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true }, cancellationToken);
            }

            return files;
        }

        protected override StoredPackage GetMetadata(string packageFile, ILog log)
        {
            return TryGetHelmChartMetadata(packageFile, log) ?? base.GetMetadata(packageFile, log);
        }

        /// <summary>
        /// Reads the first entry whose key ends with 'Chart.yaml', which may sit in a subfolder
        /// such as 'nginx/Chart.yaml', and takes its 'name' and 'version' scalars as the package ID
        /// and version. A missing file returns null at once. Any exception, such as a missing key
        /// or malformed YAML, is logged as a warning and also returns null, as does an archive with
        /// no such entry, which sends GetMetadata to file-name parsing.
        /// </summary>
        private StoredPackage? TryGetHelmChartMetadata(string packageFile, ILog log)
        {
            log.Verbose("Attempting to inspect " + packageFile + " as a Helm chart");
            if (!File.Exists(packageFile))
            {
                log.Verbose("Package file " + packageFile + " does not exist.");
                return null;
            }

            try
            {
                using var packageStream = fileSystem.OpenFile(packageFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = TarReader.OpenReader(packageStream);
                while (reader.MoveToNextEntry())
                {
                    if (reader.Entry.Key != null && reader.Entry.Key.EndsWith("Chart.yaml"))
                    {
                        using var chartStream = reader.OpenEntryStream();
                        using var chartReader = new StreamReader(chartStream);
                        var yaml = chartReader.ReadToEnd();
                        var deserializer = new Deserializer();
                        var data = deserializer.Deserialize<YamlMappingNode>(yaml);
                        var packageId = ((YamlScalarNode)data.Children[new YamlScalarNode("name")]).Value;
                        var version = VersionFactory.CreateSemanticVersion(((YamlScalarNode)data.Children[new YamlScalarNode("version")]).Value, false);
                        var extension = GetMatchingExtension(packageFile);
                        var pkg = StoredPackage.Create(packageId, version, packageFile, extension, log as ITaskLog);
                        log.Info($"Identified {packageFile} as a Helm chart for {pkg}");
                        return pkg;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "An error occurred while attempting to inspect " + packageFile + " as a Helm chart.");
            }
            return null;

        }

        /// <summary>
        /// Splits a name at a trailing '.tar' plus at most one further alphanumeric extension, so
        /// 'app.1.0.tar.gz' gives 'app.1.0' and '.tar.gz'. With no match, for example 'app.tgz',
        /// the stripped name is the whole input and the extension is empty.
        /// </summary>
        public static bool TryMatchTarExtensions(String fileName, out String strippedFileName, out String extension)
        {
            var knownTarCompressionSchemes = "\\.tar((\\.[a-zA-Z0-9]+)?)";

            var match = new Regex(@"(?<fileName>.*)(?<extension>" + knownTarCompressionSchemes + ")$").Match(fileName);
            strippedFileName = match.Success
                ? match.Groups["fileName"].Value
                : fileName;
            extension = match.Groups["extension"].Value;
            return match.Success;
        }
    }
}
