
/*
 * Domain event raised when an approval fails its consecutive cache refreshes; it carries the
 * affected approval to handlers such as FailAssociatedServerTask.
 */
namespace Octopus.Core.Model.ServerTaskApproval
{
    public class ApprovalUpdateFailedDomainEvent : IDomainEvent
    {
        public ApprovalUpdateFailedDomainEvent(ServerTaskApproval serverTaskApproval)
        {
            ServerTaskApproval = serverTaskApproval;
        }

        public ServerTaskApproval ServerTaskApproval { get; }
    }
}
