// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared;

/// <summary>Who this process runs as.</summary>
public static class ProcessIdentity
{
    /// <summary>DOMAIN\user on Windows, the user name elsewhere.</summary>
    public static string CurrentUserName =>
        OperatingSystem.IsWindows() && !string.IsNullOrEmpty(Environment.UserDomainName)
            ? $"{Environment.UserDomainName}\\{Environment.UserName}"
            : Environment.UserName;
}
