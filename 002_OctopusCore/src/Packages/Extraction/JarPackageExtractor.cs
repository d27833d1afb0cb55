/*
 * Declares the Java archive extensions for a simple extractor; identification and indexing come
 * from SimplePackageExtractor's file-name parsing. '.zip' is listed both here and by
 * ZipPackageExtractor, so GenericPackageExtractor sends '.zip' files to whichever comes first in
 * its list, which is the zip extractor.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Core.Packages.Extraction
{
    public class JarPackageExtractor : SimplePackageExtractor
    {
        public JarPackageExtractor(IOctopusFileSystem fileSystem) : base(fileSystem)
        { }

        public override string[] SupportedExtensions => new[]
        {
            ".jar",
            ".war",
            ".ear",
            ".rar",
            ".zip"
        };

        public override Task<int> Install(string packageFile, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
        public override Task<int> Install(Stream packageStream, string directory, ILog log, bool suppressNestedScriptWarning, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
