using System.IO;
using Octopus.Configuration;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    /// <summary>
    /// Where the bundled packages are read from: the server's own folder, and the custom package
    /// directory kept in the settings under the CustomDirectory key.
    /// </summary>
    public class BundledPackageStoreConfiguration : IBundledPackageStoreConfiguration
    {
        protected const string CustomDirectory = "Octopus.Deployment.CustomBundledPackageDirectory";

        readonly IKeyValueStore settings;

        public BundledPackageStoreConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string PackageDirectory => Path.GetDirectoryName(typeof(BundledPackageStoreConfiguration).Assembly.Location)!;

        public string CustomPackageDirectory => settings.Get<string>(CustomDirectory, string.Empty);
    }
}
