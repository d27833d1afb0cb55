/*
 * Adds a write path to the bundled package configuration. SetCustomPackageDirectory stores the
 * directory under the inherited CustomDirectory key without protection and returns the key-value
 * store's result.
 */
using Octopus.Configuration;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class WritableBundledPackageStoreConfiguration : BundledPackageStoreConfiguration, IWritableBundledPackageStoreConfiguration
    {
        private readonly IWritableKeyValueStore settings;

        public WritableBundledPackageStoreConfiguration(IWritableKeyValueStore settings)
            : base(settings)
        {
            this.settings = settings;
        }

        public bool SetCustomPackageDirectory(string directory)
        {
            return settings.Set(CustomDirectory, directory,
                ProtectionLevel.None);
        }
    }
}
