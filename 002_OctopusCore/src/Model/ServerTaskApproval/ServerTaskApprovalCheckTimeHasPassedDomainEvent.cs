
/*
 * Domain event raised by ServerTaskApproval.TimePasses, carrying the approval so handlers can run
 * a time-based check on it.
 */
namespace Octopus.Core.Model.ServerTaskApproval
{
    public class ServerTaskApprovalCheckTimeHasPassedDomainEvent : IDomainEvent
    {
        public ServerTaskApprovalCheckTimeHasPassedDomainEvent(ServerTaskApproval serverTaskApproval)
        {
            ServerTaskApproval = serverTaskApproval;
        }

        public ServerTaskApproval ServerTaskApproval { get; }
    }
}
