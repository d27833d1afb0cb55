/*
 * Holds a flattened record of one deployment. The full constructor copies ids and display names
 * from the deployment and from its project, tenant, channel, environment, release and server task.
 * It also copies the task's state and timings at the moment of construction. SpaceId can be set
 * only by a constructor or through ChangeSpaceId.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    [SkipAutomaticAuditing]
    public class DeploymentHistory : IId<DeploymentId>, ICanChangeSpace, IMayHaveSpace
    {
        /// <summary>
        /// Json.NET uses this parameterless constructor to deserialize. Because it is protected,
        /// other code must supply either a space or a full set of deployment details.
        /// </summary>
        [JsonConstructor]
        protected DeploymentHistory()
        {
        }

        public DeploymentHistory(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Only tenant may be null, in which case TenantId and TenantName stay null. Every other
        /// argument is dereferenced directly.
        /// </summary>
        public DeploymentHistory(Deployment deployment,
            Project project,
            Tenant tenant,
            Channel channel,
            DeploymentEnvironmentBase environment,
            Release release,
            ServerTask serverTask)
        {
            SpaceId = deployment.SpaceId;

            Id = deployment.Id;
            DeploymentName = deployment.Name;
            ProjectId = project.Id.ToProjectId();
            ProjectName = project.Name;
            ProjectSlug = project.Slug;
            TenantId = tenant?.Id.ToTenantId();
            TenantName = tenant?.Name;
            ChannelId = channel.Id.ToChannelId();
            ChannelName = channel.Name;
            EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
            EnvironmentName = environment.Name;
            ReleaseId = release.Id;
            ReleaseVersion = release.Version;
            TaskId = serverTask.Id;
            DeployedBy = deployment.DeployedBy;
            TaskState = serverTask.State;
            Created = deployment.Created;
            QueueTime = serverTask.QueueTime;
            StartTime = serverTask.StartTime;
            CompletedTime = serverTask.CompletedTime;

            // Duration runs from queue time rather than start time, so it includes time spent
            // waiting in the queue. The cast truncates: a task queued at 10:00:00 and completed at
            // 10:02:30.9 gives 150. DurationSeconds stays null while the task has no completion
            // time.
            if (serverTask.CompletedTime != null)
            {
                DurationSeconds = (int)(serverTask.CompletedTime - serverTask.QueueTime).Value.TotalSeconds;
            }
        }

        public DeploymentId Id { get; set; }

        public string DeploymentName { get; set; }

        public ProjectId ProjectId { get; set; }

        public string ProjectName { get; set; }

        public string ProjectSlug { get; set; }

        public TenantId TenantId { get; set; }

        public string TenantName { get; set; }

        public ChannelId ChannelId { get; set; }

        public string ChannelName { get; set; }

        public DeploymentEnvironmentId EnvironmentId { get; set; }

        public string EnvironmentName { get; set; }

        public ReleaseId ReleaseId { get; set; }

        public string ReleaseVersion { get; set; }

        /// <summary>
        /// TaskId is kept as a plain string, unlike the typed ids above.
        /// </summary>
        public string TaskId { get; set; }

        public ServerTaskState TaskState { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset QueueTime { get; set; }

        public DateTimeOffset? StartTime { get; set; }

        public DateTimeOffset? CompletedTime { get; set; }

        public int? DurationSeconds { get; set; }

        public string DeployedBy { get; set; }

        public SpaceId SpaceId { get; private set; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
    }
}
