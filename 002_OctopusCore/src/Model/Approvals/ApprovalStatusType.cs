/*
 * Two outcomes of an approval: approved or rejected.
 */
namespace Octopus.Core.Model.Approvals
{
    public enum ApprovalStatusType
    {
        Approved,
        Rejected
    }
}
