namespace Octopus.Core.Model.ServerTaskApproval
{
    /// <summary>
    /// PreApproval is the default value.
    /// </summary>
    public enum ChangeRequestApprovalState
    {
        /// <summary>
        /// A Change Request Approval is underway for this ServerTask
        /// </summary>
        PreApproval,

        /// <summary>
        /// Change Request Approval exists and is approved for this ServerTask
        /// </summary>
        Approved,

        /// <summary>
        /// A Change Request exists for this ServerTask but manually managed outside of Octopus so no approval process is underway
        /// </summary>
        PostApproval
    }
}
