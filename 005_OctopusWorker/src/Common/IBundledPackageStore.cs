/*
 * Gives access to packages that ship with the application: their version by id, the versions to
 * keep, a stream of a package in zip or tar form, and an extractor for them.
 */
using System.Linq;
using Octopus.Shared;
using Octopus.Shared.Internals.Options;
using System.IO;
using Octopus.Core.Packages.Extraction;
using Octopus.Shared.Internals;
using Octopus.Shared.Util;

namespace Octopus.Worker.Common
{
    public enum CompressionType
    {
        Zip,
        Tar
    }
    public interface IBundledPackageStore
    {
        bool UsesCustomPackageDirectory { get; }
        string GetVersion(string packageId);
        /// <summary>
        /// take defaults to 2 when the caller passes none.
        /// </summary>
        string[] GetVersionsToKeep(string packageId, int take = 2);
        /// <summary>
        /// The stream is zip unless Tar is asked for.
        /// </summary>
        Stream OpenPackageStream(string packageId, CompressionType compressionType = CompressionType.Zip);
        IPackageExtractor GetPackageExtractor();
    }

}
