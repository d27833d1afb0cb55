/*
 * Stores one deployment's outcome and timings as a row in the Insights schema's Deployment table,
 * and derives reporting flags and durations from them. The public constructor sets every field. Of
 * the properties, only TaskState and HadGuidedFailure have public setters, so the rest are meant
 * to be fixed once built. The derived properties are JsonIgnore'd, so they are recomputed on read
 * rather than serialized. The EF configuration class below caps the lengths of two columns.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NodaTime;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Newtonsoft.Json;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.Itsm;

namespace Octopus.Core.Model.Insights
{
    [SkipAutomaticAuditing]
    [Table("Deployment", Schema = "Insights")]
    public class InsightsDeployment : IId<DeploymentId>, ICanBePersisted
    {
        /// <summary>
        /// Newtonsoft.Json uses this protected parameterless constructor to create an empty
        /// instance and then fill the private setters from the payload.
        /// </summary>
        [JsonConstructor]
        protected InsightsDeployment() { }

        public InsightsDeployment(
            DeploymentId id,
            SpaceId spaceId,
            ProjectId projectId,
            ChannelId channelId,
            TenantId tenantId,
            DeploymentEnvironmentId environmentId,
            ReleaseId releaseId,
            ServerTaskState taskState,
            Instant queueTime,
            Instant startTime,
            Instant completedTime,
            bool hadGuidedFailure)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            ChannelId = channelId;
            TenantId = tenantId;
            EnvironmentId = environmentId;
            ReleaseId = releaseId;
            TaskState = taskState;
            QueueTime = queueTime;
            StartTime = startTime;
            CompletedTime = completedTime;
            HadGuidedFailure = hadGuidedFailure;
        }

        public DeploymentId Id { get; private set; }

        public SpaceId SpaceId { get; private set; }

        public ProjectId ProjectId { get; private set; }

        public ChannelId ChannelId { get; private set; }

        public TenantId TenantId { get; private set; }

        public DeploymentEnvironmentId EnvironmentId { get; private set; }

        public ReleaseId ReleaseId { get; private set; }

        /// <summary>
        /// This setter is public so the state can be updated after the row exists, for example when
        /// the task finishes after the record was first created.
        /// </summary>
        public ServerTaskState TaskState { get; set; }
        public Instant QueueTime { get; private set; }
        public Instant StartTime { get; private set; }

        public Instant CompletedTime { get; private set; }
        public bool HadGuidedFailure { get; set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads Failed OR (Success AND
        /// HadGuidedFailure). For example, Success with guided failure gives true, Success without
        /// it gives false, and any other state, such as Canceled, gives false.
        /// </summary>
        [JsonIgnore]
        public bool WasPreventableFailure => TaskState == ServerTaskState.Failed || TaskState == ServerTaskState.Success && HadGuidedFailure;
        [JsonIgnore]
        public bool WasSuccessWithGuidedFailure => TaskState == ServerTaskState.Success && HadGuidedFailure;
        [JsonIgnore]
        public bool WasSuccessWithoutGuidedFailure => TaskState == ServerTaskState.Success && !HadGuidedFailure;
        /// <summary>
        /// This is a plain subtraction with no guard. For example, queued at 10:00:00 and started
        /// at 10:00:30 gives 30 seconds, and it goes negative if StartTime is earlier than
        /// QueueTime.
        /// </summary>
        [JsonIgnore]
        public Duration QueuedDuration => StartTime - QueueTime;
        [JsonIgnore]
        public Duration RunDuration => CompletedTime - StartTime;
    }

    public class InsightsDeploymentEntityTypeConfiguration :  IEntityTypeConfiguration<InsightsDeployment>
    {
        public void Configure(EntityTypeBuilder<InsightsDeployment> builder)
        {
            // These are the only explicit mappings; every other property falls to EF conventions
            // and the attributes on the class.
            builder.Property(x => x.ReleaseId).HasMaxLength(150);
            builder.Property(x => x.TaskState).HasMaxLength(50);
        }
    }
}
