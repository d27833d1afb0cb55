/*
 * A single-member enum, so its zero value is NoLongerResilient.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public enum ResilientStatus
    {
        NoLongerResilient
    }
}
