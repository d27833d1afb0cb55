/*
 * Defines a paged request for the deployment timeline of one project in one environment within a
 * space, and its reply. The request can be narrowed to a tenant and can filter out task states.
 * The reply holds the environment name and a paginated collection of DeploymentTimelineItem. Each
 * item records one deployment's ids, timestamps, task state, release version and flags; it derives
 * HasPendingInterruptions from its interruption list and Iteration from its private name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;
using System;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Deployments.MessageContracts
{
    [MessageContract]
    public class GetDeploymentTimelineBffRequest : IRequest<GetDeploymentTimelineBffRequest, GetDeploymentTimelineBffResponse>, IOptionalPaginationRequest
    {
        /// <summary>
        /// Starts as an empty array rather than null, whichever constructor is used.
        /// </summary>
        [Optional] public IReadOnlyCollection<string> ExcludedTaskStates { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Sets the three required scope values; TenantId, Skip and Take stay null unless set
        /// afterwards.
        /// </summary>
        public GetDeploymentTimelineBffRequest(SpaceId spaceId, DeploymentEnvironmentId environmentId, ProjectId projectId)
        {
            SpaceId = spaceId;
            EnvironmentId = environmentId;
            ProjectId = projectId;
        }

        protected GetDeploymentTimelineBffRequest()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        
        [Required]
        public ProjectId ProjectId { get; set; }

        [Optional]
        public TenantId? TenantId { get; set; }
        
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take {get; set;}
    }

    [MessageContract]
    public class GetDeploymentTimelineBffResponse
    {
        public GetDeploymentTimelineBffResponse(string environmentName, PaginatedCollection<DeploymentTimelineItem> timelineItems)
        {
            EnvironmentName = environmentName;
            TimelineItems = timelineItems;
        }

        [Required]
        public string EnvironmentName { get; set; }

        [Required]
        public PaginatedCollection<DeploymentTimelineItem> TimelineItems { get; set; }
    }

    /// <summary>
    /// Most properties are fixed by the constructor, but EnvironmentId and IsHistorical keep public
    /// setters and can change after construction.
    /// </summary>
    public class DeploymentTimelineItem
    {
        /// <summary>
        /// Not exposed directly; it is read only by Iteration.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// The state argument is stored as TaskState, and name goes only into the private field.
        /// </summary>
        public DeploymentTimelineItem(DeploymentId id,
            DateTimeOffset created,
            DateTimeOffset? completed,
            ServerTaskState state,
            ReleaseId releaseId,
            string version,
            string name,
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            bool isCompleted,
            bool hasWarningsOrErrors,
            TenantId tenantId,
            bool isHistorical,
            List<InterruptionType> pendingInterruptionTypes)
        {
            this.name = name;
            Id = id;
            Created = created;
            Completed = completed;
            TaskState = state;
            ReleaseId = releaseId;
            Version = version;
            SpaceId = spaceId;
            ProjectId = projectId;
            TenantId = tenantId;
            EnvironmentId = environmentId;
            IsCompleted = isCompleted;
            HasWarningsOrErrors = hasWarningsOrErrors;
            IsHistorical = isHistorical;
            PendingInterruptionTypes = pendingInterruptionTypes;
        }

        public DeploymentId Id { get; }
        public DateTimeOffset Created { get; }
        public DateTimeOffset? Completed { get; }
        public ServerTaskState TaskState { get; }
        public ReleaseId ReleaseId { get; }
        public string Version { get; }
        public SpaceId SpaceId { get; }
        public ProjectId ProjectId { get; }
        public TenantId TenantId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public bool IsCompleted { get; }
        /// <summary>
        /// Evaluated on each read, so it reflects items added to the list after construction; an
        /// empty list gives false.
        /// </summary>
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;
        public bool HasWarningsOrErrors { get; }

        public string Iteration
        {
            get
            {
                // Looks for the last '(' in the name; for "Deploy to Prod (#3)" that is index 15.
                var indexOfFirstBracket = name.LastIndexOf('(');
                if (indexOfFirstBracket != -1)
                {
                    // Keeps everything from the bracket to the end, the '(' included; here that is
                    // length 19 minus 15, so the 4 characters "(#3)".
                    return name.Substring(indexOfFirstBracket, name.Length - indexOfFirstBracket);
                }

                // A name without any '(' yields an empty string rather than null.
                return string.Empty;
            }
        }
        
        public bool IsHistorical { get; set; }
        
        public List<InterruptionType> PendingInterruptionTypes { get; }
    }
}
