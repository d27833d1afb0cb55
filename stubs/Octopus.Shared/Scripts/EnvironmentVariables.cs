// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Scripts;

/// <summary>
/// The machine-wide environment variables a script needs to find the system, its programs and the
/// network (paths, shells, processor, proxy). A script run as another account gets only these from
/// the server's environment: the account's own (profile, temp, user name) come with its profile.
/// </summary>
public static class EnvironmentVariables
{
    public static readonly IReadOnlyList<string> AllWellKnownEnvironmentVariables = new[]
    {
        // Windows
        "ALLUSERSPROFILE",
        "CommonProgramFiles",
        "CommonProgramFiles(x86)",
        "CommonProgramW6432",
        "COMPUTERNAME",
        "ComSpec",
        "DriverData",
        "NUMBER_OF_PROCESSORS",
        "OS",
        "Path",
        "PATHEXT",
        "PROCESSOR_ARCHITECTURE",
        "PROCESSOR_IDENTIFIER",
        "PROCESSOR_LEVEL",
        "PROCESSOR_REVISION",
        "ProgramData",
        "ProgramFiles",
        "ProgramFiles(x86)",
        "ProgramW6432",
        "PSModulePath",
        "PUBLIC",
        "SystemDrive",
        "SystemRoot",
        "windir",
        // Unix
        "LANG",
        "SHELL",
        // proxies
        "HTTP_PROXY",
        "HTTPS_PROXY",
        "NO_PROXY"
    };
}
