using Octopus.Core.StepPackages;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    /// <summary>
    /// Builds a minimal nuspec from an id and a version, so a package can be opened without reading
    /// its metadata from anywhere else.
    /// </summary>
    public static class NuspecFormatter
    {
        public static string GetNuspec(StepPackageIdentifier identifier)
        {
            return GetNuspec(identifier.Id, identifier.Version.ToString());
        }

        public static string GetNuspec(PlatformPackage package)
        {
             return GetNuspec(package.PackageId, package.Version);
        }

        /// <summary>
        /// The id and version are inserted without XML escaping, so they must not contain
        /// characters such as &lt; or &amp;.
        /// </summary>
        private static string GetNuspec(string packageId, string packageVersion)
        {
            { //So we can just open a package passing an id and version without having to get it from somewhere
                return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<package xmlns=""http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd"">
<metadata>
    <id>{packageId}</id>
    <version>{packageVersion}</version>
    <description>NA</description>
    <authors>NA</authors>
</metadata>
</package>";
            }
        }
    }
}
