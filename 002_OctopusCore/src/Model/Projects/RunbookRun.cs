/*
 * Stores one runbook run as an EF Core entity. Identity and link columns are mapped properties,
 * while most run settings live in a nested JsonColumn object that is persisted as one converted
 * "Json" property. The public constructor copies values from the project, runbook, snapshot,
 * environment and optional tenant. A private constructor, reached through ForPermissionChecksOnly,
 * builds a minimal instance for permission checks. State, the execution log context, machine lists
 * and priority are changed through methods, and ContributeVariables writes run data into a
 * VariableCollection. RunbookRunEntityTypeConfiguration wires the JSON converter and comparer for
 * the "Json" property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Model.Machines.DeploymentTargets;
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
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Core.Validation;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Projects.DebugMode;
using Octopus.Core.Model.Exceptions;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Persistence.Auditing;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A record containing all information relevant to the running of a specific snapshot
    /// on a given environment at a point in time.
    /// See <see cref="RunbookRunHistory"/> for the small subset of information that is
    /// stored permanently.
    /// </summary>
    public class RunbookRun : IDocument, IDocument<string>, IId<string>, ICanBePersisted, INamed, IId, IRelatedDocuments, IExecution<string>, IExecution, IHaveVariables, ICanChangeSpace, IMayHaveSpace, IContributeVariables, IHaveProject, IHaveRunbookId
    {
        /// <summary>
        /// Backing store for every [NotMapped] property below, so it must exist before any of them
        /// is read or set. The initializer runs before any constructor body, so the defaults
        /// assigned in the parameterless constructor land in this instance. EF Core configuration
        /// refers to it by the string "Json", so renaming it breaks the mapping.
        /// </summary>
        JsonColumn Json { get; init; } = new JsonColumn();
        /// <summary>
        /// Chained to by both other constructors, so every instance starts with non-null reference
        /// collections, an empty execution plan log context and Created stamped with the current
        /// UTC time.
        /// </summary>
        [JsonConstructor]
        protected RunbookRun()
        {
            Name = "";
            Created = DateTimeOffset.UtcNow;
            SkipActions = new ReferenceCollection();
            SpecificMachineIds = new ReferenceCollection();
            ExcludedMachineIds = new ReferenceCollection();
            SpecificTargetTagIds = new ReferenceCollection<DeploymentTargetTagId>();
            DeployedToMachineIds = new ReferenceCollection();
            ExecutionPlanLogContext = new ExecutionPlanLogContext(Array.Empty<StepLogContext>());
        }

        /// <summary>
        /// Chains to this() for defaults, then rejects a null project, runbook, snapshot or
        /// environment. A null tenant gives an untenanted run.
        /// </summary>
        public RunbookRun(string id, Project project, Runbook runbook, RunbookSnapshot snapshot, Octopus.Core.Model.Environments.DeploymentEnvironmentBase environment, Octopus.Core.Model.Tenants.Tenant tenant = null, SnapshotGitReference versionControlReference = null) : this()
        {
            if (project == null) throw new ArgumentNullException(nameof(project));
            if (runbook == null) throw new ArgumentNullException(nameof(runbook));
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            if (environment == null) throw new ArgumentNullException(nameof(environment));

            // Resolves guided failure once at creation. EnvironmentDefault takes the environment's
            // UseGuidedFailure, On forces true, and any other mode gives false; for example,
            // EnvironmentDefault with an environment set to true yields true.
            var useGuidedFailure = runbook.DefaultGuidedFailureMode switch
            {
                GuidedFailureMode.EnvironmentDefault => environment.UseGuidedFailure,
                GuidedFailureMode.On => true,
                _ => false
            };

            Id = id;
            SpaceId = project.SpaceId;
            Name = "";
            ProjectId = project.Id.ToProjectId();
            EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
            TenantId = tenant?.Id.ToTenantId();
            UseGuidedFailure = useGuidedFailure;
            RunbookSnapshotId = snapshot.Id;
            // RunbookId is taken from the snapshot, not from the runbook argument.
            RunbookId = snapshot.RunbookId;
            RunbookName = runbook.Name;
            FrozenRunbookProcessId = snapshot.FrozenRunbookProcessId.ToLegacyStringId();
            ForcePackageDownload = runbook.ForcePackageDownload;
            ConnectivityPolicy = runbook.ConnectivityPolicy;
            // The git reference is copied into a new SnapshotGitReference only when the snapshot
            // has a commit. A ref without a commit leaves VersionControlReference null, so
            // ContributeGitVariables later adds nothing.
            if (snapshot.GitReference?.GitCommit != null)
            {
                VersionControlReference = new SnapshotGitReference
                {
                    GitRef = snapshot.GitReference?.GitRef,
                    GitCommit = snapshot.GitReference?.GitCommit,
                };
            }
        }
        /// <summary>
        /// This is used for when we need to create a run for permission checks only.
        /// </summary>
        private RunbookRun(string id, Project project, Octopus.Core.Model.Environments.DeploymentEnvironmentBase environment, string runbookName, DeploymentConnectivityPolicy connectivityPolicy, Octopus.Core.Model.Tenants.Tenant tenant = null) : this()
        {
            // Unlike the public constructor, no argument is null-checked here. Guided failure,
            // snapshot, process, package download and git fields keep their defaults.
            Id = id;
            SpaceId = project.SpaceId;
            Name = "";
            ProjectId = project.Id.ToProjectId();
            EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
            TenantId = tenant?.Id.ToTenantId();
            ConnectivityPolicy = connectivityPolicy;
            RunbookName = runbookName;
        }

        /// <summary>
        /// Only ChangeSpaceId changes this after construction.
        /// </summary>
        public SpaceId SpaceId { get; private set; }

        [AuditRelated]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// Derived on each read from ProjectId and excluded from JSON serialization.
        /// </summary>
        [JsonIgnore]
        public ProjectPath ProjectPath => ProjectId.ToProjectPath();

        [AuditRelated]
        public string RunbookId { get; set; }

        [AuditRelated]
        public string RunbookSnapshotId { get; set; }

        public bool IsPublished { get; set; }
        public string Id { get; private set; }
        public string Name { get; set; }
        public DateTimeOffset Created { get; set; }
        /// <summary>
        /// Constant for runbook runs and not serialized.
        /// </summary>
        [JsonIgnore]
        public bool ForcePackageRedeployment => true;

        /// <summary>
        /// Pairs each id in DeployedToMachineIds with the DeploymentTarget type; an empty
        /// collection yields no related documents.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments => DeployedToMachineIds.Select(id => (id, type: typeof(DeploymentTarget)));
        [AuditRelated]
        public DeploymentEnvironmentId EnvironmentId { get; set; }

        [AuditRelated]
        public TenantId TenantId { get; set; }
        [AuditRelated]
        public string TaskId { get; set; }
        public string DeployedBy { get; set; }

        [JsonIgnore] private string VariableSetId => ManifestVariableSetId;

        // JSON column properties
        [NotMapped]
        public string RunbookName
        {
            // Each property from here on forwards to the same-named member of Json, so EF Core
            // maps no column for it and its value is saved only inside the serialized Json
            // property.
            get => Json.RunbookName;
            // Set only by the constructors.
            private set => Json.RunbookName = value;
        }

        [NotMapped]
        public ChangeRequestSettings[] ChangeRequestSettings
        {
            get => Json.ChangeRequestSettings;
            set => Json.ChangeRequestSettings = value;
        }
        [NotMapped]
        public string FrozenRunbookProcessId
        {
            get => Json.FrozenRunbookProcessId;
            set => Json.FrozenRunbookProcessId = value;
        }
        [NotMapped]
        public bool ForcePackageDownload
        {
            get => Json.ForcePackageDownload;
            set => Json.ForcePackageDownload = value;
        }

        [NotMapped]
        public bool FailTargetDiscovery
        {
            get => Json.FailTargetDiscovery;
            set => Json.FailTargetDiscovery = value;
        }
        [NotMapped]
        public PriorityMode Priority
        {
            get => Json.Priority;
            set => Json.Priority = value;
        }
        [NotMapped]
        public string Comments
        {
            get => Json.Comments;
            set => Json.Comments = value;
        }
        [NotMapped]
        public ReferenceCollection SkipActions
        {
            get => Json.SkipActions;
            // Private setters on the collections mean outside code replaces them through the
            // Change* methods below.
            private set => Json.SkipActions = value;
        }

        [NotMapped]
        public ReferenceCollection SpecificMachineIds
        {
            get => Json.SpecificMachineIds;
            private set => Json.SpecificMachineIds = value;
        }

        [NotMapped]
        public ReferenceCollection ExcludedMachineIds
        {
            get => Json.ExcludedMachineIds;
            private set => Json.ExcludedMachineIds = value;
        }

        [NotMapped]
        public ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds
        {
            get => Json.SpecificTargetTagIds;
            private set => Json.SpecificTargetTagIds = value;
        }

        [NotMapped]
        public bool UseGuidedFailure
        {
            get => Json.UseGuidedFailure;
            set => Json.UseGuidedFailure = value;
        }
        [NotMapped]
        public DebugMode.DebugMode DebugMode
        {
            get => Json.DebugMode;
            set => Json.DebugMode = value;
        }
        [NotMapped]
        public RetentionPeriod TentacleRetentionPeriod
        {
            get => Json.TentacleRetentionPeriod;
            set => Json.TentacleRetentionPeriod = value;
        }
        [NotMapped]
        public string ManifestVariableSetId
        {
            get => Json.ManifestVariableSetId;
            set => Json.ManifestVariableSetId = value;
        }
        [NotMapped]
        public string DeployedById
        {
            get => Json.DeployedById;
            set => Json.DeployedById = value;
        }
        [NotMapped]
        public DeploymentConnectivityPolicy ConnectivityPolicy
        {
            get => Json.ConnectivityPolicy;
            private set => Json.ConnectivityPolicy = value;
        }
        [NotMapped]
        public DeploymentState StateObject
        {
            get => Json.StateObject;
            // Written by FROZEN_ChangeState, UpdateState and ClearState.
            private set => Json.StateObject = value;
        }
        [NotMapped]
        public ExecutionPlanLogContext ExecutionPlanLogContext
        {
            get => Json.ExecutionPlanLogContext;
            set => Json.ExecutionPlanLogContext = value;
        }
        /// <summary>
        /// False whenever StateObject is null, including after ClearState.
        /// </summary>
        [NotMapped]
        public bool FailureEncountered => Json.FailureEncountered;

        [NotMapped]
        public ReferenceCollection DeployedToMachineIds
        {
            get => Json.DeployedToMachineIds;
            private set => Json.DeployedToMachineIds = value;
        }

        [NotMapped]
        public SnapshotGitReference VersionControlReference
        {
            get => Json.VersionControlReference;
            // Set only by the public constructor, and only when the snapshot carries a commit.
            private set => Json.VersionControlReference = value;
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public void FROZEN_ChangeState(DeploymentState deploymentState)
        {
            // The state is stored even when null, but the log context below is rebuilt only for a
            // non-null state.
            StateObject = deploymentState;

            if (deploymentState != null)
            {
                // Rebuilds the log context from the planned steps that have a slug, keeping plan
                // order. For example, three planned steps with two slugs give two StepLogContext
                // entries. If no step has a slug, the previous log context is kept.
                if (deploymentState.PlannedSteps.Any(x => x.Slug != null))
                {
                    this.ExecutionPlanLogContext = new ExecutionPlanLogContext(deploymentState.PlannedSteps
                        .Where(x => x.Slug != null)
                        .Select(x => new StepLogContext(x.Slug, x.LogContext.CorrelationId))
                        .ToArray());
                }
            }
        }


        public void ClearState()
        {
            // Leaves ExecutionPlanLogContext as it was.
            StateObject = null;
        }

        public void UpdateState(DeploymentState deploymentState)
        {
            // Unlike FROZEN_ChangeState, this replaces only the state and never touches the
            // execution plan log context.
            StateObject = deploymentState;
        }

        public void UpdateExecutionPlanLogContext(ExecutionPlanLogContext executionPlanLogContext)
        {
            ExecutionPlanLogContext = executionPlanLogContext;
        }

        public static RunbookRun ForPermissionChecksOnly(Project project, Octopus.Core.Model.Environments.DeploymentEnvironmentBase environment, Runbook runbook, Octopus.Core.Model.Tenants.Tenant tenant = null)
        {
            // Uses a fixed placeholder id and a default connectivity policy. RunbookId is set by
            // the object initializer because the private constructor has no parameter for it.
            // runbook.Name is read, so runbook must not be null.
            return new RunbookRun(
                $"Fake permission check only RunbookRun ID",
                project,
                environment,
                runbook.Name,
                new DeploymentConnectivityPolicy(),
                tenant)
            { RunbookId = runbook.Id.ToLegacyStringId() };
        }

        //Deployment Run Variables
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.RunbookRun.Id, Id);
            variables.Add(SpecialVariables.RunbookRun.Name, Name);
            // The local-time value uses the culture-dependent full date/time pattern "F".
            // CreatedUtc uses the default DateTimeOffset.ToString() form of the stored value,
            // without conversion.
            variables.Add(SpecialVariables.RunbookRun.Created, Created.ToLocalTime().ToString("F"));
            variables.Add(SpecialVariables.RunbookRun.CreatedUtc, Created.ToString());
            variables.Add(SpecialVariables.RunbookRun.Comments, Comments);

            // Written as the bool's ToString form, "True" or "False".
            variables.Add(SpecialVariables.Deployment.ForcePackageDownload, ForcePackageDownload.ToString());
            variables.Add(SpecialVariables.Deployment.SpecificMachines, SpecificMachineIds);
            variables.Add(SpecialVariables.Deployment.ExcludedMachines, ExcludedMachineIds);
            // Git variables are added last and only when the run has a version control reference.
            ContributeGitVariables(variables);
        }

        private void ContributeGitVariables(VariableCollection variables)
        {
            if (VersionControlReference is null) return;

            // Parses the stored ref once. A null commit is written as an empty string rather than
            // skipped.
            var ref_ = VersionControlReference.GitRef.ToGitRef();
            variables.Add(SpecialVariables.RunbookRun.Git.CommitHash, VersionControlReference.GitCommit ?? string.Empty);
            variables.Add(SpecialVariables.RunbookRun.Git.Ref, ref_.ToCanonicalName());
            // A branch adds BranchName and returns, and a tag adds TagName. Any other ref kind
            // gets only CommitHash and Ref.
            if (ref_ is GitBranch)
            {
                variables.Add(SpecialVariables.RunbookRun.Git.BranchName, ref_.ToShortName());
                return;
            }
            if (ref_ is GitTag)
            {
                variables.Add(SpecialVariables.RunbookRun.Git.TagName, ref_.ToShortName());
            }
        }


        public void ChangeSpecificMachineIds(ReferenceCollection specificMachineIds)
        {
            // Each Change* method rejects null through Ensure.IsNotNull, naming the property. It
            // stores a new ReferenceCollection built from the argument rather than the argument
            // itself.
            Ensure.IsNotNull(specificMachineIds, "SpecificMachineIds");
            SpecificMachineIds = new ReferenceCollection(specificMachineIds);
        }

        public void ChangeExcludedMachineIds(ReferenceCollection excludedMachineIds)
        {
            Ensure.IsNotNull(excludedMachineIds, "ExcludedMachineIds");
            ExcludedMachineIds = new ReferenceCollection(excludedMachineIds);
        }

        public void ChangeSkipActions(ReferenceCollection skipActions)
        {
            Ensure.IsNotNull(skipActions, "SkipActions");
            SkipActions = new ReferenceCollection(skipActions);
        }

        public void ChangePriority(PriorityModeValue priorityMode)
        {
            // Null or empty input keeps Normal. Otherwise the value is parsed case-insensitively
            // and an unparsable value throws DomainException. A parsed Undefined is turned into
            // Normal, so "undefined" in any case ends as Normal.
            var priority = PriorityMode.Normal;
            if (!string.IsNullOrEmpty(priorityMode?.Value) && !Enum.TryParse(priorityMode.Value, true, out priority))
                throw new DomainException($"{priorityMode} is not a valid priority mode. ");

            if (priority == PriorityMode.Undefined)
                priority = PriorityMode.Normal;
            Priority = priority;
        }

        /// <summary>
        /// Plain property bag serialized as a whole into the single Json column. Members other than
        /// SpecificTargetTagIds start at their type defaults until RunbookRun's constructors assign
        /// them.
        /// </summary>
        internal class JsonColumn
        {
            public string RunbookName { get; set; }
            public string FrozenRunbookProcessId { get; set; }
            public bool ForcePackageDownload { get; set; }
            public bool FailTargetDiscovery { get; set; }
            public PriorityMode Priority { get; set; }
            public string Comments { get; set; }
            public ReferenceCollection SkipActions { get; set; }
            public ReferenceCollection SpecificMachineIds { get; set; }
            public ReferenceCollection ExcludedMachineIds { get; set; }
            /// <summary>
            /// Has its own initializer, so it is non-null even when no RunbookRun constructor
            /// assigns it.
            /// </summary>
            public ReferenceCollection<DeploymentTargetTagId> SpecificTargetTagIds { get; set; } = new();
            public bool UseGuidedFailure { get; set; }
            public DebugMode.DebugMode DebugMode { get; set; }
            public RetentionPeriod TentacleRetentionPeriod { get; set; }
            public ChangeRequestSettings[] ChangeRequestSettings { get; set; }
            public string ManifestVariableSetId { get; set; }
            public string DeployedById { get; set; }
            public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; }
            public DeploymentState StateObject { get; set; }
            public ExecutionPlanLogContext ExecutionPlanLogContext { get; set; }
            /// <summary>
            /// Computed from StateObject rather than stored, and false when there is no state.
            /// </summary>
            public bool FailureEncountered => StateObject?.FailureEncountered ?? false;
            public ReferenceCollection DeployedToMachineIds { get; set; }
            public SnapshotGitReference VersionControlReference { get; set; }
        }
    }

    /// <summary>
    /// The JSON converter and comparer are injected. The comparer is what EF Core uses to decide
    /// whether the mutable JsonColumn object has changed and must be saved.
    /// </summary>
    class RunbookRunEntityTypeConfiguration : IEntityTypeConfiguration<RunbookRun>
    {
        readonly JsonValueConverter<RunbookRun.JsonColumn> jsonValueConverter;
        readonly JsonValueComparer<RunbookRun.JsonColumn> jsonValueComparer;

        public RunbookRunEntityTypeConfiguration(JsonValueConverter<RunbookRun.JsonColumn> jsonValueConverter, JsonValueComparer<RunbookRun.JsonColumn> jsonValueComparer)
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        public void Configure(EntityTypeBuilder<RunbookRun> builder)
        {
            // Column length limits for the snapshot id and the deploying user's name.
            builder.Property(e => e.RunbookSnapshotId).HasMaxLength(150);
            builder.Property(e => e.DeployedBy).HasMaxLength(200);
            // Addressed by name because Json is private. The converter turns the whole JsonColumn
            // into one column value and back.
            builder.Property("Json")
                .HasConversion(jsonValueConverter, jsonValueComparer);
            // TaskId may be stored as null.
            builder.Property(e => e.TaskId)
                .IsRequired(false);
        }
    }
}
