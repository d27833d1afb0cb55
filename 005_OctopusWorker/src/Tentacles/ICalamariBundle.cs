/*
 * Supplies the bundled Calamari package's version and its file as a Zip or Tar stream.
 */
using System.IO;

namespace Octopus.Worker.Tentacles
{
    public enum CompressionType { Zip, Tar };
    public interface ICalamariBundle
    {
        string GetBundleVersion();
        Stream GetBundlePackageFile(CompressionType compressionType = CompressionType.Zip);
    }
}
