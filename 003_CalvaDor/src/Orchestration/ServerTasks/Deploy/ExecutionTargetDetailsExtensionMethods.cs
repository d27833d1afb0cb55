/*
 * Maps target details to a runtime platform string, falling back to Windows x64.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public static class ExecutionTargetDetailsExtensionMethods
{
    /// <summary>
    /// Linux with "armv7l" gives linux-arm, and Linux with a null or unlisted architecture gives
    /// linux-x64. Mac always gives osx-x64. Any other case, including a null OS name, gives
    /// win-x64.
    /// </summary>
    public static string ResolveTargetPlatform(this ExecutionTargetDetails executionTargetDetails)
    {
        if (executionTargetDetails.IsLinux)
        {
            if (executionTargetDetails.Architecture is not null &&
                ExecutionTargetDetails.LinuxArchitecturePlatformMap.TryGetValue(executionTargetDetails.Architecture, out var platform))
            {
                return platform;
            }
            
            return "linux-x64";
        }
        
        if (executionTargetDetails.IsMac)
        {
            return "osx-x64";
        }
        
        return "win-x64";
    }
}
