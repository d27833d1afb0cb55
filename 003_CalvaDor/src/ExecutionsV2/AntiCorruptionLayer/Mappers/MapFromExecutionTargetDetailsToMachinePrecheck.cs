/*
 * Turns optional execution target details into a MachinePrecheck and passes null straight through;
 * the NotNullIfNotNull attribute tells callers the result is non-null whenever the input is.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionTargetDetailsToMachinePrecheck
    {
        [return: NotNullIfNotNull(nameof(executionTargetDetails))]
        public static MachinePrecheck? Map(ExecutionTargetDetails? executionTargetDetails)
        {
            if (executionTargetDetails == null)
                return null;

            // The operating system name goes in as the third constructor argument, after the major
            // and minor version numbers.
            var operatingSystemName = executionTargetDetails.OperatingSystemName;

            return new MachinePrecheck(
                executionTargetDetails.OperatingSystemMajorVersion,
                executionTargetDetails.OperatingSystemMinorVersion,
                operatingSystemName,
                executionTargetDetails.Architecture,
                executionTargetDetails.SupportsSetSid,
                executionTargetDetails.BootstrapperName);
        }
    }
}
