/*
 * Chooses a package extractor from the file name's suffix and forwards work to it. The constructor
 * fixes an ordered list of NuGet, zip, tar and jar extractors over one file system. Install by
 * file path and GetIndexPackageData both resolve the extractor through GetExtractor first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Packages.Extraction
{
    public class GenericPackageExtractor : IGenericPackageExtractor
    {
        private readonly List<IPackageExtractor> extractors;

        public GenericPackageExtractor(IOctopusFileSystem filesystem)
        {
            extractors = new List<IPackageExtractor>
            {
                new NupkgPackageExtractor(filesystem),
                new ZipPackageExtractor(filesystem),
                new TarPackageExtractor(filesystem),
                new JarPackageExtractor(filesystem)
            };
            // Sorted union of every extractor's extensions, computed once at construction.
            SupportedExtensions = extractors.SelectMany(e => e.SupportedExtensions).OrderBy(e => e).ToArray();
        }

        public string[] SupportedExtensions { get; }
        public IPackageExtractor GetExtractor(string packageFile)
        {
            var extractor = ExtensionBySuffix(packageFile);
            if (extractor != null)
                return extractor;
            throw new InvalidPackageExtensionException(packageFile);
        }

        /// <summary>
        /// Returns the first extractor in list order that has any suffix matching
        /// case-insensitively. So 'App.1.0.zip' goes to the zip extractor rather than the jar
        /// extractor, which also lists '.zip'. Returns null when nothing matches, which
        /// GetExtractor turns into InvalidPackageExtensionException, for example for 'App.1.0.rpm'.
        /// </summary>
        IPackageExtractor ExtensionBySuffix(string packageFile)
        {
            return extractors.FirstOrDefault(p => p.SupportedExtensions.Any(ext => packageFile.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
        }

        public async Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            var extractor = GetExtractor(packageFile);
            return await extractor.Install(packageFile, directory, log, suppressNestedScriptWarning, cancellationToken);
        }

        public Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Unknown file type");
        }

        public IndexedPackageData GetIndexPackageData(string packageFile, ILog log)
        {
            var extractor = GetExtractor(packageFile);
            return extractor.GetIndexPackageData(packageFile, log);
        }
    }
}
