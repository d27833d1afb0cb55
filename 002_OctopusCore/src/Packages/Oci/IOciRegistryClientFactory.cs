/*
 * Creates IOciRegistryClient instances, so callers don't build them directly.
 */
namespace Octopus.Core.Packages.Oci;

public interface IOciRegistryClientFactory
{
    IOciRegistryClient Create();
}
