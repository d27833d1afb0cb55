// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Runtime.InteropServices;

namespace Octopus.Shared.Util;

/// <summary>
/// Facts about the machine and process the program runs on, one "Name: value" line each, for the
/// start-up log and task logs. A fact that cannot be read is left out rather than failing the caller.
/// </summary>
public static class EnvironmentHelper
{
    public static string[] SafelyGetEnvironmentInformation()
    {
        var lines = new List<string>();
        Add(lines, "OperatingSystem", () => RuntimeInformation.OSDescription);
        Add(lines, "OsBitVersion", () => Environment.Is64BitOperatingSystem ? "x64" : "x86");
        Add(lines, "Is64BitProcess", () => Environment.Is64BitProcess.ToString());
        Add(lines, "ProcessArchitecture", () => RuntimeInformation.ProcessArchitecture.ToString());
        Add(lines, "Framework", () => RuntimeInformation.FrameworkDescription);
        Add(lines, "CurrentUser", () => Environment.UserDomainName + "\\" + Environment.UserName);
        Add(lines, "MachineName", () => Environment.MachineName);
        Add(lines, "ProcessorCount", () => Environment.ProcessorCount.ToString());
        Add(lines, "CurrentDirectory", () => Environment.CurrentDirectory);
        Add(lines, "TempDirectory", () => Path.GetTempPath());
        Add(lines, "HostProcessName", () => System.Diagnostics.Process.GetCurrentProcess().ProcessName);
        Add(lines, "PID", () => Environment.ProcessId.ToString());
        return lines.ToArray();
    }

    static void Add(List<string> lines, string name, Func<string> read)
    {
        try
        {
            lines.Add($"{name}: {read()}");
        }
        catch
        {
            // A fact the process is not allowed to read (or the platform does not offer) is skipped.
        }
    }
}
