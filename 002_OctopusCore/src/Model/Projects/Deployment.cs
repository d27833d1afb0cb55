/*
 * Models one deployment of a release into an environment, optionally for a tenant, along with the
 * settings and runtime state that travel with it. Identifiers and a few fields are mapped
 * directly. Most options are read and written through a nested JsonColumn object, exposed by
 * pass-through properties marked NotMapped. The constructor copies ids and defaults from the
 * project, release, environment and tenant, and resolves guided failure once. Execution state
 * arrives through FROZEN_ChangeState, UpdateState or ClearState. The static helpers build task
 * descriptions, pick unique names and create an already-finished deployment together with its
 * historical server task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Model;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Orchestration;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Validation;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Itsm;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared.Util;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    public class Deployment : IExecution<DeploymentId>, IHaveVariables, IContributeVariables, ICanChangeSpace
    {
        internal const string IdPrefix = "Deployments";

        /// <summary>
        /// A null tenant adds no suffix, so project "Web", release "1.2.0", environment
        /// "Production" and tenant "Tenant A" give "Deploy Web release 1.2.0 to Production for
        /// Tenant A", and without the tenant the text ends at "Production".
        /// </summary>
        public static string GetTaskDescription(Project project, Release release, DeploymentEnvironmentBase environment, Tenant tenant)
        {
            var tenantName = tenant == null ? "" : $" for {tenant.Name}";
            return $"Deploy {project.Name} release {release.Version} to {environment.Name}{tenantName}";
        }

        /// <summary>
        /// Backing store for every NotMapped property of Deployment. SpecificTargetTagIds is the
        /// only collection with an initializer here; the others stay null until the Deployment
        /// constructor assigns them. FailureEncountered is computed rather than stored, and is
        /// false whenever StateObject is null.
        /// </summary>
        internal class JsonColumn
        {
            public bool ForcePackageDownload { get; set; }
            public bool ForcePackageRedeployment { get; set; }
            public PriorityMode Priority { get; set; }
            public DebugMode.DebugMode DebugMode { get; set; }
            public bool FailTargetDiscovery { get; set; }
            public string? Comments { get; set; }
            public ReferenceCollection SkipActions { get; set; }
            public ReferenceCollection SpecificMachineIds { get; set; }
            public ReferenceCollection ExcludedMachineIds { get; set; }
            public ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds { get; set; } = new();
            public bool UseGuidedFailure { get; set; }
            public RetentionPeriod TentacleRetentionPeriod { get; set; }
            public ChangeRequestSettings[] ChangeRequestSettings { get; set; }
            public string? DeploymentProcessId { get; set; }
            public string? ManifestVariableSetId { get; set; }
            public string? DeployedById { get; set; }
            public DeploymentState StateObject { get; set; }
            public ExecutionPlanLogContext ExecutionPlanLogContext { get; set; }
            public bool FailureEncountered => StateObject != null && StateObject.FailureEncountered;
            public List<ReleaseChanges> Changes { get; set; }
            public string ChangesMarkdown { get; set; }
        }

        /// <summary>
        /// Init-only, so the instance is fixed once construction ends, and every pass-through
        /// property below shares this one object.
        /// </summary>
        private JsonColumn Json { get; init; } = new();

        /// <summary>
        /// Used both for deserialization and as the base of the public constructor. It gives each
        /// collection and the plan log context a non-null empty value and stamps Created with the
        /// current UTC time, so callers can add to these without null checks.
        /// </summary>
        [JsonConstructor]
        protected Deployment()
        {
            Name = "";
            Created = DateTimeOffset.UtcNow;
            SkipActions = new ReferenceCollection();
            SpecificMachineIds = new ReferenceCollection();
            ExcludedMachineIds = new ReferenceCollection();
            SpecificTargetTagIds = new ReferenceCollection<DeploymentTargetTagId>();
            DeployedToMachineIds = new ReferenceCollection();
            Changes = new List<ReleaseChanges>();
            ExecutionPlanLogContext = new ExecutionPlanLogContext(Array.Empty<StepLogContext>());
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the collections already exist before
        /// the fields below are copied in. With no tenant, TenantId stays null. When the release
        /// has no process snapshot id, DeploymentProcessId is null.
        /// </summary>
        public Deployment(DeploymentId id,
            Project project,
            Release release,
            DeploymentEnvironmentBase environment,
            Tenant tenant = null) : this()
        {
            SpaceId = project.SpaceId;
            Id = id;
            Name = "";

            ReleaseId = release.Id;
            DeploymentProcessId = release.ProjectDeploymentProcessSnapshotId?.ToLegacyStringId();
            ProjectId = project.Id.ToProjectId();
            ForcePackageDownload = release.DeploymentSettings.ForcePackageDownload;
            EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
            ChannelId = release.ChannelId;

            TenantId = tenant?.Id.ToTenantId();

            // Guided failure is resolved here from the release settings, falling back to the
            // environment. Later changes to either do not reach an existing deployment unless
            // UseGuidedFailure is set directly.
            UseGuidedFailure = GetUseGuidedFailureMode(release.DeploymentSettings, environment);
            FailTargetDiscovery = release.DeploymentSettings.FailTargetDiscovery;
        }

        public DeploymentId Id { get; private set; }

        public string Name { get; set; }

        public DateTimeOffset Created { get; set; }

        [AuditRelated] public DeploymentEnvironmentId EnvironmentId { get; set; }

        [AuditRelated] public TenantId TenantId { get; set; }

        [AuditRelated] public string TaskId { get; set; }

        [AuditRelated] public ReleaseId ReleaseId { get; set; }

        [AuditRelated] public ProjectId ProjectId { get; set; }

        [AuditRelated] public ChannelId ChannelId { get; set; }

        /// <summary>
        /// This and the other NotMapped properties carry no state of their own; they read and write
        /// the matching JsonColumn member.
        /// </summary>
        [NotMapped] public bool ForcePackageDownload { get => Json.ForcePackageDownload; set => Json.ForcePackageDownload = value; }

        [NotMapped] public bool ForcePackageRedeployment { get => Json.ForcePackageRedeployment; set => Json.ForcePackageRedeployment = value; }

        [NotMapped] public PriorityMode Priority { get => Json.Priority; set => Json.Priority = value; }

        [NotMapped] public DebugMode.DebugMode DebugMode { get => Json.DebugMode; set => Json.DebugMode = value; }

        [NotMapped] public string? Comments { get => Json.Comments; set => Json.Comments = value; }

        public string DeployedBy { get; set; }

        public SpaceId SpaceId { get; private set; }

        [NotMapped] public ReferenceCollection SkipActions { get => Json.SkipActions; set => Json.SkipActions = value; }

        /// <summary>
        /// The private setters on the target-selection collections mean they change only through
        /// ChangeTargetSelection, which validates before assigning.
        /// </summary>
        [NotMapped] public ReferenceCollection SpecificMachineIds { get => Json.SpecificMachineIds; private set => Json.SpecificMachineIds = value; }

        [NotMapped] public ReferenceCollection ExcludedMachineIds { get => Json.ExcludedMachineIds; private set => Json.ExcludedMachineIds = value; }

        [NotMapped] public ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds { get => Json.SpecificTargetTagIds; private set => Json.SpecificTargetTagIds = value; }

        public ReferenceCollection DeployedToMachineIds { get; set; }

        [NotMapped] public bool UseGuidedFailure { get => Json.UseGuidedFailure; set => Json.UseGuidedFailure = value; }

        [NotMapped] public RetentionPeriod TentacleRetentionPeriod { get => Json.TentacleRetentionPeriod; set => Json.TentacleRetentionPeriod = value; }

        [NotMapped] public ChangeRequestSettings[] ChangeRequestSettings { get => Json.ChangeRequestSettings; set => Json.ChangeRequestSettings = value; }

        [NotMapped] public string DeploymentProcessId { get => Json.DeploymentProcessId; set => Json.DeploymentProcessId = value; }

        [NotMapped] public string ManifestVariableSetId { get => Json.ManifestVariableSetId; set => Json.ManifestVariableSetId = value; }

        [NotMapped] public string DeployedById { get => Json.DeployedById; set => Json.DeployedById = value; }

        /// <summary>
        /// Private setter: only FROZEN_ChangeState, UpdateState and ClearState replace the state
        /// object.
        /// </summary>
        [NotMapped] public DeploymentState StateObject { get => Json.StateObject; private set => Json.StateObject = value; }

        [NotMapped] public ExecutionPlanLogContext ExecutionPlanLogContext { get => Json.ExecutionPlanLogContext; set => Json.ExecutionPlanLogContext = value; }

        /// <summary>
        /// False when no state has been set, because the JsonColumn check tests StateObject for
        /// null first.
        /// </summary>
        public bool FailureEncountered => Json.FailureEncountered;

        [NotMapped] public List<ReleaseChanges> Changes { get => Json.Changes; set => Json.Changes = value; }

        [NotMapped] public string ChangesMarkdown { get => Json.ChangesMarkdown; set => Json.ChangesMarkdown = value; }

        /// <summary>
        /// Private alias of ManifestVariableSetId. It is excluded from Newtonsoft serialization, so
        /// the value is written only once, through the JSON column.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        string? VariableSetId => ManifestVariableSetId;

        /// <summary>
        /// If true, we will fail the deployment when there are no matching target machines
        /// for the deployment
        /// </summary>
        [NotMapped] public bool FailTargetDiscovery { get => Json.FailTargetDiscovery; set => Json.FailTargetDiscovery = value; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Stores the state, then rebuilds ExecutionPlanLogContext from the planned steps that have
        /// a slug. For example, steps with slugs "a", none and "b" give a context of two entries,
        /// each pairing a slug with its step's correlation id. A null state, or one in which no
        /// step has a slug, leaves the existing context as it was.
        /// </summary>
        public void FROZEN_ChangeState(DeploymentState? deploymentState)
        {
            StateObject = deploymentState;
            if (deploymentState is not null)
            {
                if (deploymentState.PlannedSteps.Any(x => x.Slug is not null))
                {
                    ExecutionPlanLogContext = new ExecutionPlanLogContext(deploymentState.PlannedSteps
                        .Where(x => x.Slug is not null)
                        .Select(x => new StepLogContext(x.Slug!, x.LogContext.CorrelationId))
                        .ToArray());
                }
            }
        }

        public void ClearState()
        {
            StateObject = null;
        }

        /// <summary>
        /// Unlike FROZEN_ChangeState, this leaves ExecutionPlanLogContext alone. A caller that
        /// needs the plan log refreshed must also call UpdateExecutionPlanLogContext.
        /// </summary>
        public void UpdateState(DeploymentState deploymentState)
        {
            StateObject = deploymentState;
        }

        public void UpdateExecutionPlanLogContext(ExecutionPlanLogContext executionPlanLogContext)
        {
            ExecutionPlanLogContext = executionPlanLogContext;
        }

        /// <summary>
        /// Publishes deployment fields as special variables. Created appears twice: converted to
        /// local time in the full date/time pattern "F", and in its own offset's default string
        /// form. The machine id collections are passed as collections rather than as strings.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Deployment.Id, Id.Value);
            variables.Add(SpecialVariables.Deployment.Name, Name);
            variables.Add(SpecialVariables.Deployment.Created, Created.ToLocalTime().ToString("F"));
            variables.Add(SpecialVariables.Deployment.CreatedUtc, Created.ToString());
            variables.Add(SpecialVariables.Deployment.Comments, Comments);
            variables.Add(SpecialVariables.Deployment.ChangesMarkdown, ChangesMarkdown);
            variables.Add(SpecialVariables.Deployment.ForcePackageDownload, ForcePackageDownload.ToString());
            variables.Add(SpecialVariables.Deployment.SpecificMachines, SpecificMachineIds);
            variables.Add(SpecialVariables.Deployment.ExcludedMachines, ExcludedMachineIds);
        }

        /// <summary>
        /// A null or empty value resets Priority to the enum default. Parsing ignores case, and
        /// Enum.TryParse also accepts numeric text. Text that does not parse throws a
        /// DomainException before Priority is touched.
        /// </summary>
        public void ChangePriority(PriorityModeValue priorityMode)
        {
            var priorityValue = default(PriorityMode);
            if (!string.IsNullOrEmpty(priorityMode?.Value) && !Enum.TryParse(priorityMode.Value, true, out priorityValue))
            {
                throw new DomainException($"{priorityMode} is not a valid priority mode. ");
            }

            Priority = priorityValue;
        }

        /// <summary>
        /// Same rules as ChangePriority, except that a null or empty value resets to DebugMode.None
        /// rather than to the enum default.
        /// </summary>
        public void ChangeDebugMode(CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue debugMode)
        {
            var debugValue = Octopus.Core.Model.Projects.DebugMode.DebugMode.None;
            if (!string.IsNullOrEmpty(debugMode?.Value) && !Enum.TryParse(debugMode.Value, true, out debugValue))
            {
                throw new DomainException($"{debugMode} is not a valid debug mode. ");
            }

            DebugMode = debugValue;
        }

        /// <summary>
        /// Validation runs before any assignment, so a rejected selection leaves all three
        /// collections unchanged. Each argument is wrapped in a new collection, so a null argument
        /// becomes an empty one.
        /// </summary>
        public void ChangeTargetSelection(ReferenceCollection specificMachineIds, ReferenceCollection excludedMachineIds, ReferenceCollection<DeploymentTargetTagId>? specificTargetTagIds)
        {
            Ensure.TargetSelectionIsValid(specificMachineIds, excludedMachineIds, specificTargetTagIds);
            SpecificMachineIds = new ReferenceCollection(specificMachineIds ?? new ReferenceCollection());
            ExcludedMachineIds = new ReferenceCollection(excludedMachineIds ?? new ReferenceCollection());
            SpecificTargetTagIds = new ReferenceCollection<DeploymentTargetTagId>(specificTargetTagIds ?? new ReferenceCollection<DeploymentTargetTagId>());
        }

        /// <summary>
        /// Records a deployment that has already finished. It returns the Deployment and a
        /// ServerTask already moved to its final state, for the caller to store together. The
        /// deployment is attributed to the system user.
        /// </summary>
        public static (Deployment deployment, Core.Model.ServerTasks.ServerTask serverTask) CompletedDeployment(DeploymentId deploymentId,
            string name,
            Project project,
            Release release,
            string deploymentProcessId,
            DeploymentEnvironmentBase environment,
            Tenant tenant,
            ServerTaskId serverTaskId,
            DateTimeOffset? completionTime,
            DateTimeOffset? queueTime,
            ReferenceCollection specificMachineIds,
            ReferenceCollection deployedToMachineIds,
            bool useGuidedFailure,
            bool failedToDeploy,
            bool hasWarningsOrErrors,
            string changesMarkdown)
        {
            // Serializer for the task arguments. It resolves private members and converts
            // tiny-type ids so that DeploymentTaskArguments round-trips with its deployment id.
            JsonSerializer GetJsonSerializer()
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings
                {
                    ContractResolver = new PrivateMemberContractResolver()
                });
                serializer.Converters.Add(new Octopus.TinyTypes.Json.TinyTypeJsonConverter());
                return serializer;
            }

            // Created uses local DateTimeOffset.Now here, overwriting the UTC stamp set by the
            // parameterless constructor.
            var deployment = new Deployment(deploymentId, project, release, environment, tenant)
            {
                Created = DateTimeOffset.Now,
                Name = name,
                DeployedBy = "System",
                DeployedById = User.SystemUserId.ToString(),
                Changes = new List<ReleaseChanges>
                {
                    new ReleaseChanges(release.Version)
                    {
                        ReleaseNotes = release.ReleaseNotes
                    }
                },
                ChangesMarkdown = "\\n**Release " + release.Version + "**\\n\\n\\n\\n" + changesMarkdown,
                TentacleRetentionPeriod = RetentionPeriod.Forever(),
                DeploymentProcessId = deploymentProcessId,
                UseGuidedFailure = useGuidedFailure
            };

            // Only specific machines are recorded. Excluded machines and target tags are passed as
            // null, which ChangeTargetSelection turns into empty collections after validation.
            deployment.ChangeTargetSelection(specificMachineIds, null, null);
            // deployedToMachineIds is enumerated directly, so it must not be null. Its ids are
            // appended to the empty collection created by the parameterless constructor.
            foreach (var machineId in deployedToMachineIds)
            {
                deployment.DeployedToMachineIds.Add(machineId);
            }

            var taskDescription = GetTaskDescription(project, release, environment, tenant);
            // The task is created finished and then immediately moved to its final state below, so it
            // never appears as running.
            var serverTask = Octopus.Core.Model.ServerTasks.ServerTask.CreateHistorical(Octopus.Core.Model.ServerTasks.ServerTaskState.Success,
                project.SpaceId,
                serverTaskId,
                "Deploy",
                taskDescription,
                queueTime ?? DateTimeOffset.Now,
                hasWarningsOrErrors);
            // Links the task back to this deployment through its id, which is set by the
            // constructor above.
            serverTask.ChangeArguments(new DeploymentTaskArguments(deployment.Id), GetJsonSerializer());
            // The task gets the same project, environment and optional tenant scope as the
            // deployment, so the two are found under the same filters.
            serverTask.ChangeScopeProperties(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), tenant?.Id.ToTenantId(), string.Empty);

            // The task is attributed to the node id built from "Primary".
            serverTask.ServerNodeId = CalvaDorNode.BuildId("Primary");
            // A failed run is marked failed with a fixed message at the current time, and
            // completionTime is ignored. Otherwise the task completes at completionTime, or now
            // when none is given.
            if (failedToDeploy)
            {
                serverTask.Fail("Something went wrong", DateTimeOffset.Now);
            }
            else
            {
                serverTask.Complete(completionTime ?? DateTimeOffset.Now);
            }

            return (deployment, serverTask);
        }

        /// <summary>
        /// Collects the names of earlier deployments of the same release to the same environment,
        /// compared ignoring case. Uniquifier then adjusts the base name until the predicate
        /// reports no clash. For example, if "deploy to production" already exists, the plain
        /// "Deploy to Production" is not returned. Tenant is not part of the query; it only changes
        /// the base text.
        /// </summary>
        public static string GetName(IReadQueryExecutor transaction,
            DeploymentEnvironmentBase environment,
            Release release,
            Tenant tenant)
        {
            var priorDeployments = transaction.Query<Deployment>()
                .Where(d => d.ReleaseId == release.Id && d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId())
                .Select(d => d.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return Uniquifier.UniquifyStringFriendly(tenant == null
                ? $"Deploy to {environment.Name}"
                : $"Deploy to {environment.Name} for {tenant.Name}",
                s => priorDeployments.Contains(s)
            );
        }

        /// <summary>
        /// Off and On on the release settings override the environment. Any other mode falls
        /// through to the environment's own UseGuidedFailure flag.
        /// </summary>
        public static bool GetUseGuidedFailureMode(ReleaseDeploymentSettings settings, DeploymentEnvironmentBase environment)
        {
            switch (settings.DefaultGuidedFailureMode)
            {
                case GuidedFailureMode.Off:
                    return false;
                case GuidedFailureMode.On:
                    return true;
                default:
                    return environment.UseGuidedFailure;
            }
        }
    }
}
