/*
 * Extracts a zip archive read from a stream into a staging path, asynchronously and with
 * cancellation.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Packages.PackageConversion.Archives
{
    public interface IOctopusArchiveExtractor
    {
        Task ExtractZipToDirectory(string stagingPath, Stream zipStream, CancellationToken cancellationToken);
    }
}
