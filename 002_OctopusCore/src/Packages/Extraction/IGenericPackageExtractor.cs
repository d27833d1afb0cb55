/*
 * An extractor that can also hand back the specific extractor for a package file.
 */
namespace Octopus.Core.Packages.Extraction
{
    public interface IGenericPackageExtractor : IPackageExtractor
    {
        IPackageExtractor GetExtractor(string packageFile);
    }
}
