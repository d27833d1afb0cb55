/*
 * Records whether a deployment was approved or rejected.
 */
namespace Octopus.Core.Resources
{
    public enum DeploymentApprovalStatus
    {
        Approved,
        Rejected
    }
}
