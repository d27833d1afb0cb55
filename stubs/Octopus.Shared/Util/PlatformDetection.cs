// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Runtime.InteropServices;

namespace Octopus.Shared.Util;

/// <summary>Which operating system the program runs on.</summary>
public static class PlatformDetection
{
    public static bool IsRunningOnWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
