/*
 * Records that a release was edited, with project id, version and optional Notes. Unlike the
 * created event, only the release id is added to the related documents.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class ReleaseEditedEvent : Event
    {
        public ReleaseEditedEvent(string releaseId, string projectId, string releaseVersion, string userId)
        {
            ProjectId = projectId;
            ReleaseVersion = releaseVersion;

            RelatedDocumentIds.Add(releaseId);

            UserId = userId.ToUserId();
        }

        public string ProjectId { get; set; }

        public string ReleaseVersion { get; set; }

        public string Notes { get; set; }
    }
}
