/*
 * Domain event carrying the server task approval whose check time has passed.
 */
namespace Octopus.Core.Model.ServerTaskApproval
{
    public class ApprovalCheckTimeHasPassedDomainEvent : IDomainEvent
    {
        public ApprovalCheckTimeHasPassedDomainEvent(ServerTaskApproval serverTaskApproval)
        {
            ServerTaskApproval = serverTaskApproval;
        }

        public ServerTaskApproval ServerTaskApproval { get; }
    }
}
