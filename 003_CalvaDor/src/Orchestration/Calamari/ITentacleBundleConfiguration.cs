/*
 * Modifiable configuration that holds a custom Calamari package directory.
 */
using Octopus.Shared.Configuration;

namespace CalvaDor.Orchestration.Calamari
{
    public interface ITentacleBundleConfiguration : IModifiableConfiguration
    {
        string CustomCalamariPackageDirectory { get; set; }
    }
}
