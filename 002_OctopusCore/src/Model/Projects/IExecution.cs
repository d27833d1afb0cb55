/*
 * Describes one run of a process and everything that shapes it: the space, project, environment
 * and tenant, which machines and target tags to include or exclude, which actions to skip, options
 * such as forced package download, guided failure, debug mode and priority, and who started it and
 * when. It also carries the run's state and whether a failure was met, and it contributes
 * variables and can move between spaces. The generic form adds a typed key for stores.
 */
using System;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Model.Projects
{
    public interface IExecution : IHaveVariables, INamed, ICanChangeSpace, IMayHaveSpace, IContributeVariables
    {
        SpaceId SpaceId { get; }
        DateTimeOffset Created { get; set; }
        bool ForcePackageDownload { get; set; }
        /// <summary>
        /// Read-only here, unlike ForcePackageDownload above, which callers can set.
        /// </summary>
        bool ForcePackageRedeployment { get; }
        bool FailTargetDiscovery { get; }
        DebugMode.DebugMode DebugMode { get; }
        PriorityMode Priority { get; }
        string Comments { get; set; }
        ReferenceCollection SkipActions { get; }
        /// <summary>
        /// Machines to include; the next line lists machines to leave out.
        /// </summary>
        ReferenceCollection SpecificMachineIds { get; }
        ReferenceCollection ExcludedMachineIds { get; }
        /// <summary>
        /// Target tags use a collection typed by tag id, unlike the plain collections used for
        /// machines.
        /// </summary>
        ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds { get; }
        bool UseGuidedFailure { get; set; }
        RetentionPeriod TentacleRetentionPeriod { get; set; }
        DeploymentEnvironmentId EnvironmentId { get; set; }
        TenantId TenantId { get; set; }
        string TaskId { get; set; }
        ProjectId ProjectId { get; set; }
        string ManifestVariableSetId { get; set; }
        string DeployedBy { get; set; }
        string DeployedById { get; set; }
        ChangeRequestSettings[] ChangeRequestSettings { get; set; }
        /// <summary>
        /// State is read here but changed only through ClearState, UpdateState and
        /// FROZEN_ChangeState below.
        /// </summary>
        DeploymentState StateObject { get; }
        bool FailureEncountered { get; }
        ReferenceCollection DeployedToMachineIds { get; }
        void FROZEN_ChangeState(DeploymentState state);
        void ClearState();
        void UpdateState(DeploymentState deploymentState);
        void UpdateExecutionPlanLogContext(ExecutionPlanLogContext executionPlanLogContext);
    }

    /// <summary>
    /// An execution stored under a key of type <typeparamref name="TKey"/>: a deployment or a
    /// runbook run, loaded and saved by that key.
    /// </summary>
    public interface IExecution<out TKey> : IExecution, IId<TKey>
    {
    }
}
