// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Configuration.Instances;

/// <summary>
/// The list of instances older versions kept in the Windows registry. Nothing in this build reads
/// it yet (the instance list is <see cref="ApplicationInstanceStore"/>), so the stores are
/// registered but hold no operations.
/// </summary>
public interface IRegistryApplicationInstanceStore
{
}

/// <summary>The registry-backed store (registered on Windows).</summary>
public class WindowsRegistryApplicationInstanceStore : IRegistryApplicationInstanceStore
{
}

/// <summary>Where there is no registry, there are no such instances.</summary>
public class NullRegistryApplicationInstanceStore : IRegistryApplicationInstanceStore
{
}
