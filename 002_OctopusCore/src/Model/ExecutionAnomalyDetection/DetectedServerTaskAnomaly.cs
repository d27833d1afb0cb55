/*
 * Records the anomalies detected for a server task as an aggregate scoped to a space and project,
 * with the detected anomalies held as one string. It is excluded from automatic auditing through
 * its attribute. Its marker interface also keeps it out of the audit filter document types.
 */
using NodaTime;
using Octopus.Core.Features.ExecutionAnomalyDetection.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ExecutionAnomalyDetection
{
    [SkipAutomaticAuditing]
    public class DetectedServerTaskAnomaly : Aggregate, Octopus.Data.Model.IId<DetectedServerTaskAnomalyId>, IMayHaveSpace, IAmExcludedFromAuditFilterDocumentTypes
    {
        public DetectedServerTaskAnomaly(
            DetectedServerTaskAnomalyId id,
            SpaceId spaceId,
            ProjectId projectId,
            string detectedAnomalies,
            string serverTaskName,
            ServerTaskId serverTaskId,
            string runbookId,
            Instant created)
        {
            // Only this constructor assigns these values: the setters are private and Id has no
            // setter, so code outside the class cannot change a record after creation.
            Id = id;
            SpaceId = spaceId;
            Created = created;
            ProjectId = projectId;
            DetectedAnomalies = detectedAnomalies;
            ServerTaskName = serverTaskName;
            ServerTaskId = serverTaskId;
            RunbookId = runbookId;
        }

        public DetectedServerTaskAnomalyId Id { get; }
        public SpaceId? SpaceId { get; private set; }
        public Instant Created { get; private set; }
        public ProjectId? ProjectId { get; private set; }
        public string DetectedAnomalies { get; private set; }
        public string ServerTaskName { get; private set; }
        public ServerTaskId? ServerTaskId { get; private set; }
        public string? RunbookId { get; private set; }
        public string Name => Id.Value;
    }
}
