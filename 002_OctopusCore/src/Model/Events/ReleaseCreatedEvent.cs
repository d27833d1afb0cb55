/*
 * Records that a release was created. It keeps the project id and release version, links both the
 * release id and the project id as related documents, and stores the user's id.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class ReleaseCreatedEvent : Event
    {
        public ReleaseCreatedEvent(string releaseId, string projectId, string releaseVersion, string userId)
        {
            ProjectId = projectId;
            ReleaseVersion = releaseVersion;

            RelatedDocumentIds.Add(releaseId);
            RelatedDocumentIds.Add(ProjectId);

            UserId = userId.ToUserId();
        }

        public string ProjectId { get; set; }

        public string ReleaseVersion { get; set; }
    }
}
