namespace Octopus.Core.Model.Policies
{
    /// <summary>
    /// Used by health checks on machines.
    /// </summary>
    public enum MachineConnectivityBehavior
    {
        /// <summary>
        /// The default expects machines to be online during health checks.
        /// </summary>
        ExpectedToBeOnline,
        MayBeOfflineAndCanBeSkipped
    }
}
