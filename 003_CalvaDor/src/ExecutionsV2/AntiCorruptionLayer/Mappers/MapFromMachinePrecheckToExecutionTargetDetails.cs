/*
 * Builds execution target details from a machine precheck by copying the operating system name,
 * architecture and bootstrapper name. A missing SupportsSetSid becomes false.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromMachinePrecheckToExecutionTargetDetails
{
    public static ExecutionTargetDetails Map(MachinePrecheck executionsMachinePrecheck)
    {
        var executionTargetDetails = new ExecutionTargetDetails()
        {
            OperatingSystemName = executionsMachinePrecheck.OperatingSystemName,
            Architecture = executionsMachinePrecheck.Architecture,
            SupportsSetSid = executionsMachinePrecheck.SupportsSetSid ?? false,
            BootstrapperName = executionsMachinePrecheck.BootstrapperName
        };

        // The version is set only when both parts are known; for example major 10 with a null
        // minor skips the call, so no half-filled version is stored.
        if (executionsMachinePrecheck.OperatingSystemMajorVersion.HasValue &&
            executionsMachinePrecheck.OperatingSystemMinorVersion.HasValue)
        {
            executionTargetDetails.SetOperatingSystemVersion(
                executionsMachinePrecheck.OperatingSystemMajorVersion.Value,
                executionsMachinePrecheck.OperatingSystemMinorVersion.Value
            );
        }

        return executionTargetDetails;
    }
}
