/*
 * Exposes the custom bundled-package directory as modifiable configuration that can be saved.
 */
using Octopus.Shared.Configuration;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Calamari
{
    public interface IBundledPackageStoreConfiguration : IModifiableConfiguration
    {
        string CustomPackageDirectory { get; set; }
    }
}
