/*
 * An interruption is either pending or submitted; Pending is the zero value.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public enum InterruptionStatus
    {
        Pending,
        Submitted
    }
}
