/*
 * Records that a user edited a project, linked to the project id, with optional Action text.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class ProjectEditedEvent : Event
    {
        public ProjectEditedEvent(string projectId, string userId)
        {
            UserId = userId.ToUserId();
            RelatedDocumentIds.Add(projectId);
        }

        public string Action { get; set; }
    }
}
