/*
 * Records that a deployment was queued. It links the deployment, project and release ids as
 * related documents and stores the acting user's id converted by ToUserId.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class DeploymentQueuedEvent : Event
    {
        public DeploymentQueuedEvent(string deploymentId, string projectId, string releaseId, string userId)
        {
            RelatedDocumentIds.Add(deploymentId);
            RelatedDocumentIds.Add(projectId);
            RelatedDocumentIds.Add(releaseId);
            UserId = userId.ToUserId();
        }
    }
}
