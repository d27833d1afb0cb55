/*
 * Defines the runbook aggregate. Identity, space, project, name, slug and the process and snapshot
 * references are plain properties. The other settings are forwarded to a nested JsonColumn object
 * that is stored as one serialized value. The Change methods validate or normalize input before
 * writing, and the public constructor goes through several of them, so new instances get the same
 * checks. ChangeName raises a rename domain event only when the stored name really changes.
 * Duplicate builds a copy under a new id, slug and project and rebinds the copied tags to the new
 * id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.RunbookTags;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;
using Octopus.Variables.Special;
using Newtonsoft.Json;
using Octopus.Core.Model.Runbooks;

namespace Octopus.Core.Model.Projects
{
    [CanBeVersionControlled]
    [DisplayName("Runbook")]
    [UniqueConstraint("RunbookUniqueNamePerProjectPerSpace",
        "A Runbook with this name already exists for this project. Please choose a different name.",
        nameof(Name),
        nameof(SpaceId),
        nameof(ProjectId))]
    [UniqueConstraint("RunbookSlugUnique",
        "A runbook with this slug already exists. Please choose a different slug.",
        nameof(SpaceId), nameof(ProjectId),
        nameof(Slug))]
    public partial class Runbook :
        Aggregate,
        IDocument<RunbookIdentifier>,
        INamed,
        ICanChangeSpace,
        ICanChangeSlug,
        IHaveProject,
        ICanBeFullTableCached<RunbookIdentifier>,
        IContributeVariables
    {
        /// <summary>
        /// ChangeTags replaces this set as a whole, and RunbookTag equality collapses duplicate
        /// entries.
        /// </summary>
        public IReadOnlySet<RunbookTag> Tags { get; private set; } = new HashSet<RunbookTag>();

        /// <summary>
        /// Holds all NotMapped settings below, and EF configuration finds it by the string name
        /// "Json", so renaming this property breaks the mapping.
        /// </summary>
        private JsonColumn Json { get; set; } = new();

        /// <summary>
        /// Used for JSON deserialization; it leaves every property at its default, including a
        /// fresh empty JsonColumn.
        /// </summary>
        [JsonConstructor]
        Runbook()
        {
        }

        /// <summary>
        /// Description, ConnectivityPolicy and RunRetentionPolicy are not set here, so they stay
        /// null until their Change methods are called.
        /// </summary>
        public Runbook(
            RunbookIdentifier id,
            SpaceId spaceId,
            ProjectId projectId,
            string name,
            string? slug,
            RunbookEnvironmentScope runbookEnvironmentScope = RunbookEnvironmentScope.All,
            TenantedDeploymentMode tenantedDeploymentMode = TenantedDeploymentMode.Untenanted,
            GuidedFailureMode guidedFailureMode = GuidedFailureMode.EnvironmentDefault) : this()
        {
            // The id is assigned without checks, unlike the values that follow.
            Id = id;
            ChangeSpaceId(spaceId);
            ChangeProjectId(projectId);
            // Uses the event-free variant, because ChangeName would compare against the initial
            // null name and raise a rename event for a brand-new runbook.
            ChangeNameWithoutDomainEvents(name);
            // A null or empty slug leaves Slug null, since ChangeSlug returns early.
            ChangeSlug(slug);
            ChangeMultiTenancyMode(tenantedDeploymentMode);
            ChangeDefaultGuidedFailureMode(guidedFailureMode);
            ChangeEnvironmentScope(runbookEnvironmentScope);
        }

        public RunbookIdentifier Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public string Name { get; private set; }
        public string? Slug { get; private set; }
        public string? RunbookProcessId { get; private set; }
        public string? PublishedRunbookSnapshotId { get; private set; }

        /// <summary>
        /// NotMapped because the value lives inside the Json column rather than in a column of its
        /// own; the same applies to the similar properties below.
        /// </summary>
        [NotMapped]
        public string Description
        {
            get => Json.Description;
            private set => Json.Description = value;
        }

        [NotMapped]
        public TenantedDeploymentMode MultiTenancyMode
        {
            get => Json.MultiTenancyMode;
            private set => Json.MultiTenancyMode = value;
        }
        
        [NotMapped]
        public DeploymentConnectivityPolicy ConnectivityPolicy
        {
            get => Json.ConnectivityPolicy;
            private set => Json.ConnectivityPolicy = value;
        }

        [NotMapped]
        public RunbookEnvironmentScope EnvironmentScope
        {
            get => Json.EnvironmentScope;
            private set => Json.EnvironmentScope = value;
        }

        /// <summary>
        /// EnvironmentId of environments the Runbook should execute on
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public ReferenceCollection<DeploymentEnvironmentId> Environments => Json.Environments;
        
        [OclDefaultEnumValue(GuidedFailureMode.EnvironmentDefault)]
        [NotMapped]
        public GuidedFailureMode DefaultGuidedFailureMode
        {
            get => Json.DefaultGuidedFailureMode;
            private set => Json.DefaultGuidedFailureMode = value;
        }
        
        [NotMapped]
        public RunbookRetentionPolicy RunRetentionPolicy
        {
            get => Json.RunRetentionPolicy;
            private set => Json.RunRetentionPolicy = value;
        }
        
        [NotMapped]
        public bool ForcePackageDownload
        {
            get => Json.ForcePackageDownload;
            private set => Json.ForcePackageDownload = value;
        }

        [NotMapped]
        public bool FailTargetDiscovery
        {
            get => Json.FailTargetDiscovery;
            private set => Json.FailTargetDiscovery = value;
        }

        [AuditRelated]
        public ProjectId ProjectId { get; private set; }

        [JsonIgnore]
        public ProjectPath ProjectPath => ProjectId.ToProjectPath();

        public void ContributeVariables(VariableCollection variables)
        {
            // Publishes the id in its legacy string form alongside the name, so runbook steps can
            // reference both.
            variables.Add(SpecialVariables.Runbook.Id, Id.ToLegacyStringId());
            variables.Add(SpecialVariables.Runbook.Name, Name);
        }

        public Runbook Duplicate(RunbookIdentifier id, string? newSlug, ProjectId newProjectId)
        {
            // The initializer writes through the private setters and skips Change validation,
            // overriding the constructor's defaults for scope, tenancy and guided-failure mode
            // with this runbook's values.
            var runbook =  new Runbook(id, SpaceId, newProjectId, Name, newSlug)
            {
                Description = Description,
                DefaultGuidedFailureMode = DefaultGuidedFailureMode,
                RunRetentionPolicy = RunRetentionPolicy,
                EnvironmentScope = EnvironmentScope,
                MultiTenancyMode = MultiTenancyMode,
                ConnectivityPolicy = ConnectivityPolicy,
                ForcePackageDownload = ForcePackageDownload,
                FailTargetDiscovery = FailTargetDiscovery
            };
            
            // Environments is get-only, so the ids are appended to the copy's own new collection.
            runbook.Environments.AddRange(Environments);
            // Each tag is recreated with the new id so that the owned (RunbookId, TagId) key
            // points at the copy, not the original.
            runbook.ChangeTags(Tags.Select(t => new RunbookTag(id, t.TagId)).ToArray());
            
            return runbook;
        }

        [MemberNotNull(nameof(SpaceId))]
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [MemberNotNull(nameof(Name))]
        public void ChangeName(string name)
        {
            var oldName = Name;
            ChangeNameWithoutDomainEvents(name);

            // Compares against the trimmed stored value, so renaming "Deploy" to " Deploy " raises
            // no event.
            if (Name != oldName)
            {
                // The event carries the id converted through its legacy string form.
                DomainEvents.Raise(new RunbookNameChangedDomainEvent(Id.ToLegacyStringId().ToRunbookId()));
            }
        }

        [MemberNotNull(nameof(Name))]
        private void ChangeNameWithoutDomainEvents(string name)
        {
            // Null, empty and whitespace-only names are all rejected here.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new DomainException("Runbook names must not be null or empty");
            }

            // Matching is on the trimmed value and ignores case, so " ALL " is rejected too.
            if (string.Equals(name.Trim(), "all", StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException("Runbook names must not equal 'all'");
            }

            if (!PathSegmentValidator.IsValid(name))
                throw new DomainException("Runbook name contains invalid characters.");

            // Length is measured before trimming: a 199-character name padded with two spaces is
            // 201 long and is rejected. The lower bound cannot trigger after the whitespace check.
            if (name.Length is < 1 or > 200)
            {
                throw new DomainException($"Runbook name length must be between 1 and 200 characters inclusive");
            }

            // The trimmed name is stored; the 'all' check above also ran on the trimmed value.
            Name = name.Trim();
        }

        [MemberNotNull(nameof(Description))]
        public void ChangeDescription(string? description)
        {
            // The limit passed is 10 * 1024 = 10240; a null result is stored as an empty string,
            // so Description is non-null afterwards.
            Description = description.TrimAndVerifyLengthLessThan(10 * 1024) ?? string.Empty;
        }

        public void ChangeSlug(string? slug)
        {
            // Null or empty input keeps the current slug, so this method cannot clear a slug;
            // whitespace-only input still goes on to validation.
            if (string.IsNullOrEmpty(slug))
                return;

            // An unchanged slug returns before validation runs.
            if (Slug == slug)
            {
                return;
            }

            Ensure.SlugIsValid(slug);

            Slug = slug;
        }

        [MemberNotNull(nameof(ProjectId))]
        public void ChangeProjectId(ProjectId? newProjectId)
        {
            // Rejects both a null id object and one whose Value is null or empty.
            if (newProjectId is null || string.IsNullOrEmpty(newProjectId.Value))
            {
                throw new DomainException("Runbook Project ID must not be null");
            }

            // Only the upper bound of 50 can fail here, because empty values were already
            // rejected.
            if (newProjectId.Value.Length is < 1 or > 50)
            {
                throw new DomainException($"Runbook Project ID length must be between 1 and 50 characters inclusive");
            }

            ProjectId = newProjectId;
        }

        [MemberNotNull(nameof(RunRetentionPolicy))]
        public void ChangeRunRetentionPolicy(RunbookRetentionPolicy newPolicy)
        {
            RunRetentionPolicy = newPolicy;
        }

        [MemberNotNull(nameof(ConnectivityPolicy))]
        public void ChangeConnectivityPolicy(DeploymentConnectivityPolicy? connectivityPolicy)
        {
            // A null policy is replaced by one that allows runs with no deployment targets.
            connectivityPolicy = connectivityPolicy ?? new DeploymentConnectivityPolicy {AllowDeploymentsToNoTargets = true};
            ConnectivityPolicy = connectivityPolicy;
        }
        
        public void ChangeMultiTenancyMode(TenantedDeploymentMode tenantedDeploymentMode)
        {
            MultiTenancyMode = tenantedDeploymentMode;
        }

        public void ChangeDefaultGuidedFailureMode(GuidedFailureMode guidedFailureMode)
        {
            DefaultGuidedFailureMode = guidedFailureMode;
        }

        public void ChangeEnvironmentScope(RunbookEnvironmentScope environmentScope)
        {
            EnvironmentScope = environmentScope;
        }

        [MemberNotNull(nameof(RunbookProcessId))]
        public void ChangeRunbookProcessId(string runbookProcessId)
        {
            RunbookProcessId = runbookProcessId;
        }

        /// <summary>
        /// Counterpart to ChangeRunbookProcessId, leaving the runbook with no process reference.
        /// </summary>
        public void NullifyRunbookProcessId()
        {
            RunbookProcessId = null;
        }

        [MemberNotNull(nameof(PublishedRunbookSnapshotId))]
        public void ChangePublishedRunbookSnapshotId(string? publishedRunbookSnapshotId)
        {
            PublishedRunbookSnapshotId = publishedRunbookSnapshotId;
        }

        public void NullifyPublishedRunbookSnapshotIdNotYetSupported()
        {
            PublishedRunbookSnapshotId = null;
        }
        
        public void ChangeForcePackageDownload(bool forcePackageDownload)
        {
            ForcePackageDownload = forcePackageDownload;
        }

        public void ChangeFailTargetDiscovery(bool failTargetDiscovery)
        {
            FailTargetDiscovery = failTargetDiscovery;
        }
        
        public void ChangeTags(RunbookTag[] newTags)
        {
            // Copies the array into a new set, so later edits to the caller's array do not reach
            // Tags, and duplicates collapse.
            Tags = new HashSet<RunbookTag>(newTags);
        }
        
        public IEnumerable<string> GetTagIds()
        {
            // Lazily projected, so it reflects Tags as they are when enumerated, not when called.
            return Tags.Select(t => t.TagId);
        }

        [JsonIgnore]
        public string OwnerEntityName => nameof(Runbook);

        [GenerateIDeepCloneable]
        internal partial class JsonColumn
        {
            /// <summary>
            /// The null! initializers mean a freshly constructed JsonColumn holds null here and in
            /// ConnectivityPolicy and RunRetentionPolicy until the runbook's Change methods assign
            /// them.
            /// </summary>
            public string Description { get; set; } = null!;
            public TenantedDeploymentMode MultiTenancyMode { get; set; }
            public DeploymentConnectivityPolicy ConnectivityPolicy { get; set; } = null!;
            public RunbookEnvironmentScope EnvironmentScope { get; set; }
            public ReferenceCollection<DeploymentEnvironmentId> Environments { get; set; } = new();
            public GuidedFailureMode DefaultGuidedFailureMode { get; set; }
            public RunbookRetentionPolicy RunRetentionPolicy { get; set; } = null!;
            public bool ForcePackageDownload { get; set; }
            public bool FailTargetDiscovery { get; set; }
        }
    }
}
