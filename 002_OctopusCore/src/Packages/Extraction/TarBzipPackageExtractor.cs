/*
 * Lets the tar extractor read bzip2-compressed archives by wrapping the input in a bzip2
 * decompressing stream.
 */
using System.IO;
using Octopus.Shared.Util;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;

namespace Octopus.Core.Packages.Extraction
{
    public class TarBzipPackageExtractor : TarPackageExtractor
    {
        public TarBzipPackageExtractor(IOctopusFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string[] SupportedExtensions => new[] {".tar.bz2", ".tar.bz", ".tbz"};

        protected override Stream GetCompressionStream(Stream stream)
        {
            // The true flag keeps reading across concatenated bzip2 streams.
            return new BZip2Stream(stream, CompressionMode.Decompress, true);
        }
    }
}
