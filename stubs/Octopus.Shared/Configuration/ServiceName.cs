// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Shared.Configuration.Instances;

namespace Octopus.Shared.Configuration;

/// <summary>
/// The name a program's instance is installed under as a Windows service: the program's service
/// name for its default instance, "name: instance" for any other (as the service command installs it).
/// </summary>
public static class ServiceName
{
    /// <summary>The server program's service name, as its service command is registered with it.</summary>
    const string ServerServiceName = "BraleLor";

    public static string GetWindowsServiceName(ApplicationName applicationName, string? instanceName)
    {
        var baseName = applicationName == ApplicationName.Server ? ServerServiceName : applicationName.ToString();
        return string.IsNullOrEmpty(instanceName) || instanceName == ApplicationInstanceRecord.GetDefaultInstance(applicationName)
            ? baseName
            : baseName + ": " + instanceName;
    }
}
