/*
 * Holds a shared constant for the package metadata file name.
 */
namespace Octopus.Core.Packages.Extraction
{
    public class PackageExtractionConstants
    {
        public const string OctopusMetadataFilename = "octopus.metadata";
    }
}
