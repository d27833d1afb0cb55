/*
 * Two states for a business process: in progress or completed.
 */
namespace Octopus.Core.Model
{
    public enum BusinessProcessState
    {
        InProgress,
        Completed
    }

}
