// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Configuration;

/// <summary>The programs that keep instances of their own; the name picks the instance list and the default instance's name.</summary>
public enum ApplicationName
{
    CalvaDor,
    Octopus,
    OctopusDeploy,
    Server,
    Migrator,
    OctopusMigrator
}
