// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Octopus.Shared.Startup;

/// <summary>Stops a command that changes the machine (URL ACLs, services) when the process is not elevated.</summary>
public interface IWindowsLocalAdminRightsChecker
{
    /// <summary>Throws a <see cref="ControlledFailureException"/> with the message when the process lacks local administrator rights.</summary>
    void AssertIsRunningElevated(string message);
}

[SupportedOSPlatform("windows")]
public class WindowsLocalAdminRightsChecker : IWindowsLocalAdminRightsChecker
{
    public void AssertIsRunningElevated(string message)
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new ControlledFailureException(message + " Please run the command again from an elevated (Administrator) command prompt.");
    }
}

/// <summary>
/// For systems other than Windows, where nothing asks for Windows elevation: a root-only task
/// there fails on its own when the process may not do it.
/// </summary>
public class NullLocalAdminRightsChecker : IWindowsLocalAdminRightsChecker
{
    public void AssertIsRunningElevated(string message)
    {
    }
}
