namespace Octopus.Core.Resources
{
    /// <summary>
    /// Represents the status of a machine.
    /// </summary>
    public enum MachineModelStatus
    {
        /// <summary>
        /// The machine is online.
        /// </summary>
        Online,

        /// <summary>
        /// The machine is offline.
        /// </summary>
        Offline,

        /// <summary>
        /// The machines status is unknown. Likely because CalvaDor has not completed its initial five second comms check with the machine.
        /// </summary>
        Unknown,

        /// <summary>
        /// Tentacle requires a manual upgrade to be compatible with the version of the Octopus API the CalvaDor is running.
        /// </summary>
        NeedsUpgrade,

        /// <summary>
        /// Calamari on the machine requires a manual upgrade before it can be used with your deployment tasks.
        /// </summary>
        CalamariNeedsUpgrade,

        /// <summary>
        /// The machine is disabled.
        /// </summary>
        Disabled
    }
}
