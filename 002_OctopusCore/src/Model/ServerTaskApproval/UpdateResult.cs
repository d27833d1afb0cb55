/*
 * Outcome of an approval update; Success is first, so a zero value reads as Success.
 */
namespace Octopus.Core.Model.ServerTaskApproval
{
    public enum UpdateResult
    {
        Success,

        Unstable,

        Failed
    }
}
