// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Services;

/// <summary>
/// Installs and configures the program as a system service. The service command that drives it is
/// not part of this build yet, so the configurators are registered but hold no operations.
/// </summary>
public interface IServiceConfigurator
{
}

/// <summary>The configurator for the Windows service control manager (registered on Windows).</summary>
public class WindowsServiceConfigurator : IServiceConfigurator
{
}

/// <summary>The configurator for systemd (registered on other systems).</summary>
public class LinuxServiceConfigurator : IServiceConfigurator
{
}
