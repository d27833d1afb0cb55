/*
 * Message contracts for the release detail view. The request names a space, a release and how many
 * deployments per environment to return. The response bundles the release's phase progression, its
 * deployments and their tasks. Progression nests Phase, which nests PhaseDeployment, so each phase
 * carries its own deployment task summaries alongside its automatic and optional target
 * environments. ReleaseDeployment and DeploymentTask are connected only by DeploymentId, so a
 * consumer pairs each task with its deployment by matching those ids. Unlike the other requests
 * here, this one does not implement ISpaceScoped, although it carries a SpaceId.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseDetailBffRequest : IRequest<GetReleaseDetailBffRequest, GetReleaseDetailBffResponse>
{
    /// <summary>
    /// Leaves SpaceId and ReleaseId at null! and the count at zero until they are set.
    /// </summary>
    protected GetReleaseDetailBffRequest()
    {
    }

    public GetReleaseDetailBffRequest(
        SpaceId spaceId,
        ReleaseId releaseId,
        int numberOfDeploymentsPerEnvironment)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
        NumberOfDeploymentsPerEnvironment = numberOfDeploymentsPerEnvironment;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    /// <summary>
    /// Required, but as an int it defaults to 0 when not supplied; the contract itself sets no
    /// range or lower bound.
    /// </summary>
    [Required]
    public int NumberOfDeploymentsPerEnvironment { get; set; }
}

[MessageContract]
public class GetReleaseDetailBffResponse
{
    /// <summary>
    /// The response has no parameterless constructor, so it can only be built with all three values
    /// supplied.
    /// </summary>
    public GetReleaseDetailBffResponse(
        Progression releaseProgression,
        IReadOnlyList<ReleaseDeployment> deployments,
        IReadOnlyList<DeploymentTask> tasks
    )
    {
        ReleaseProgression = releaseProgression;
        Deployments = deployments;
        Tasks = tasks;
    }

    [Required]
    public Progression ReleaseProgression { get; set; } = null!;

    [Required]
    public IReadOnlyList<ReleaseDeployment> Deployments { get; set; } = null!;

    [Required]
    public IReadOnlyList<DeploymentTask> Tasks { get; set; } = null!;

    public class Progression
    {
        public Progression(IReadOnlyList<Phase> phases, IReadOnlyList<DeploymentEnvironmentId> nextDeployments)
        {
            Phases = phases;
            NextDeployments = nextDeployments;
        }

        [Required]
        public IReadOnlyList<Phase> Phases { get; set; }

        /// <summary>
        /// Environment ids held at the progression level, apart from the per-phase target lists on
        /// Phase.
        /// </summary>
        [Required]
        public IReadOnlyList<DeploymentEnvironmentId> NextDeployments { get; set; }

        public class Phase
        {
            /// <summary>
            /// Takes every field positionally. The three bools blocked, isOptionalPhase and
            /// isPriorityPhase share a type, and so do the two target id lists, so swapping them at
            /// a call site still compiles.
            /// </summary>
            public Phase(string id,
                string name,
                bool blocked,
                PhaseProgress progress,
                IReadOnlyList<Phase.PhaseDeployment> deployments,
                IReadOnlyList<DeploymentEnvironmentId> automaticDeploymentTargets,
                IReadOnlyList<DeploymentEnvironmentId> optionalDeploymentTargets,
                int minimumEnvironmentsBeforePromotion,
                bool isOptionalPhase,
                bool isPriorityPhase)
            {
                Id = id;
                Name = name;
                Blocked = blocked;
                Progress = progress;
                Deployments = deployments;
                AutomaticDeploymentTargets = automaticDeploymentTargets;
                OptionalDeploymentTargets = optionalDeploymentTargets;
                MinimumEnvironmentsBeforePromotion = minimumEnvironmentsBeforePromotion;
                IsOptionalPhase = isOptionalPhase;
                IsPriorityPhase = isPriorityPhase;
            }

            /// <summary>
            /// Phase Id and Name are plain strings, not typed ids like most of this contract.
            /// </summary>
            [Required]
            public string Id { get; set; }

            [Required]
            public string Name { get; set; }

            [Required]
            public bool Blocked { get; set; }

            [Required]
            public PhaseProgress Progress { get; set; }

            [Required]
            public IReadOnlyList<PhaseDeployment> Deployments { get; set; }

            [Required]
            public IReadOnlyList<DeploymentEnvironmentId> AutomaticDeploymentTargets { get; set; }

            [Required]
            public IReadOnlyList<DeploymentEnvironmentId> OptionalDeploymentTargets { get; set; }

            [Required]
            public int MinimumEnvironmentsBeforePromotion { get; set; }

            [Required]
            public bool IsOptionalPhase { get; set; }

            [Required]
            public bool IsPriorityPhase { get; set; }

            public class PhaseDeployment
            {
                /// <summary>
                /// Describes one deployment's task within a phase; deploymentEnvironmentId is a
                /// plain string here, while the progression target lists use
                /// DeploymentEnvironmentId.
                /// </summary>
                public PhaseDeployment(
                    string taskId,
                    bool taskHasWarningsOrErrors,
                    TaskState taskState,
                    bool taskHasPendingInterruptions,
                    string deploymentEnvironmentId)
                {
                    TaskId = taskId;
                    TaskHasWarningsOrErrors = taskHasWarningsOrErrors;
                    TaskState = taskState;
                    TaskHasPendingInterruptions = taskHasPendingInterruptions;
                    DeploymentEnvironmentId = deploymentEnvironmentId;
                }

                [Required]
                public string TaskId { get; set; }

                [Required]
                public bool TaskHasWarningsOrErrors { get; set; }

                [Required]
                public TaskState TaskState { get; set; }

                [Required]
                public bool TaskHasPendingInterruptions { get; set; }

                [Required]
                public string DeploymentEnvironmentId { get; set; }
            }
        }
    }

    public class ReleaseDeployment
    {
        /// <summary>
        /// Public parameterless constructor that leaves every id field at null!.
        /// </summary>
        public ReleaseDeployment()
        {
        }

        /// <summary>
        /// Id comes first in the parameters but is assigned last; the order has no effect because
        /// the setters only store values.
        /// </summary>
        public ReleaseDeployment(
            DeploymentId id,
            DeploymentEnvironmentId environmentId,
            ProjectId projectId,
            TenantId tenantId,
            ServerTaskId taskId,
            string name)
        {
            EnvironmentId = environmentId;
            ProjectId = projectId;
            TenantId = tenantId;
            TaskId = taskId;
            Name = name;
            Id = id;
        }
        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        /// <summary>
        /// Optional, yet typed non-nullable with a null! default, so it may hold null when no
        /// tenant is given.
        /// </summary>
        [Optional]
        public TenantId TenantId { get; set; } = null!;

        [Required]
        public ServerTaskId TaskId { get; set; } = null!;

        [Required]
        public string Name { get; set; } = null!;

        [Required]
        public DeploymentId Id { get; set; } = null!;
    }

    public class DeploymentTask
    {
        public DeploymentTask(
            DeploymentId deploymentId,
            TaskState state,
            DateTimeOffset? startTime,
            DateTimeOffset? completedTime,
            string duration,
            bool isCompleted,
            bool hasWarningsOrErrors,
            List<InterruptionType> pendingInterruptionTypes)
        {
            DeploymentId = deploymentId;
            State = state;
            StartTime = startTime;
            CompletedTime = completedTime;
            Duration = duration;
            IsCompleted = isCompleted;
            HasWarningsOrErrors = hasWarningsOrErrors;
            PendingInterruptionTypes = pendingInterruptionTypes;
        }

        [Required]
        public DeploymentId DeploymentId { get; set; } = null!;

        [Required]
        public TaskState State { get; set; }

        [Optional]
        public DateTimeOffset? StartTime { get; set; }

        [Optional]
        public DateTimeOffset? CompletedTime { get; set; }

        /// <summary>
        /// Duration is carried as a string, not a TimeSpan.
        /// </summary>
        [Required]
        public string Duration { get; set; } = null!;
        
        [Required]
        public bool IsCompleted { get; set; } = false;

        /// <summary>
        /// Derived on each read from PendingInterruptionTypes and has no setter. An empty list
        /// gives false, and one or more entries give true. The list must be non-null whenever this
        /// is read.
        /// </summary>
        [Required]
        public bool HasPendingInterruptions => PendingInterruptionTypes.Count > 0;

        [Required]
        public bool HasWarningsOrErrors { get; set; } = false;

        /// <summary>
        /// Holds the caller's list reference, which HasPendingInterruptions reads directly.
        /// </summary>
        [Required]
        public List<InterruptionType> PendingInterruptionTypes { get; set; } = null!;
    }
}
