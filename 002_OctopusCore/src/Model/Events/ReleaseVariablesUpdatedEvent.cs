/*
 * Event carrying a release's project, version and user. The release id goes into the inherited
 * RelatedDocumentIds, the user id passes through ToUserId, and Notes is left for the caller to
 * set.
 */
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events
{
    public class ReleaseVariablesUpdatedEvent : Event
    {
        public ReleaseVariablesUpdatedEvent(string releaseId, string projectId, string releaseVersion, string userId)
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
