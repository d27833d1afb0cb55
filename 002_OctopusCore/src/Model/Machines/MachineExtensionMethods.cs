/*
 * Classifies a machine by plain substring tests on its reported operating system and architecture
 * strings. Linux is inferred as any known OS that is neither Windows nor Mac.
 */
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Model.Machines
{
    public static class MachineExtensionMethods
    {
        public static bool IsMac(this Machine machine)
        {
            // This match is case-sensitive, unlike IsWindows.
            return machine.OperatingSystem.Contains("Mac OS X");
        }

        public static bool IsLinux(this Machine machine)
        {
            return machine.OperatingSystem != OperatingSystemDetails.UnknownValue &&
                   !machine.IsWindows() &&
                   !machine.IsMac();
        }

        /// <summary>
        /// The substring tests are case-sensitive and can overlap. For example, "arm64" counts as
        /// both ARM and 64-bit.
        /// </summary>
        public static bool IsArm(this Machine machine) => machine.Architecture.Contains("arm") ||
                                                          machine.Architecture.Contains("aarch");

        public static bool IsWindows(this Machine machine)
        {
            return machine.OperatingSystem.Contains("Windows", StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool Is64Bit(this Machine machine)
        {
            return machine.Architecture.Contains("64");
        }
    }
}
