/*
 * An immutable pair of a package id and a version, printed as id dot version: for example, Pkg
 * with 1.2.3 gives Pkg.1.2.3.
 */
namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    public class AvailablePackageVersion
    {
        public string PackageId { get; }
        public string Version { get; }

        public AvailablePackageVersion(string packageId, string version)
        {
            PackageId = packageId;
            Version = version;
        }

        public override string ToString()
        {
            return $"{PackageId}.{Version}";
        }
    }
}
