using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.ProjectTags;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A project: what gets deployed, by which process and lifecycle, with which variables. The
    /// columns the store searches on are properties of their own; the rest lives in the Json column.
    /// Name and slug are each unique per space.
    /// </summary>
    [Table("Project")]
    [UniqueConstraint("ProjectNameUniquePerSpace", "A project with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
    [UniqueConstraint("ProjectSlugUniquePerSpace", "A project with this slug already exists. The slug is generated from the project name. Please choose a different name.", nameof(Slug), nameof(SpaceId))]
    public partial class Project : Aggregate, IDocument, ICanChangeSlug, ICanChangeSpace, IMayHaveSpace, IHaveIconLogo, ICanBeFullTableCached, Octopus.Core.Model.Variables.IHaveTemplates, TagSets.ITagSetProvider
    {
        public const string JsonPropertyName = "Json";

        /// <summary>
        /// For the store and deserialization; skips the checks the public constructor makes.
        /// </summary>
        [JsonConstructor]
        protected Project()
        {
        }

        public Project(
            SpaceId spaceId,
            ProjectId id,
            string name,
            string projectGroupId,
            string lifecycleId,
            bool? executeDeploymentsOnResilientPipeline = null,
            string? description = null,
            string? slug = null)
        {
            Id = id.Value;
            ChangeSpaceId(spaceId);
            ChangeNameWithoutDomainEvents(name);
            if (!string.IsNullOrEmpty(slug))
                ChangeSlug(slug);
            ChangeDescription(description);
            ChangeProjectGroupId(projectGroupId);
            ChangeLifecycleId(lifecycleId);
            ExecuteDeploymentsOnResilientPipeline = executeDeploymentsOnResilientPipeline;
            PersistenceSettings = new DatabasePersistenceSettings();
            DomainEvents.Raise(new ProjectCreatedDomainEvent(this));
        }

        public string Id { get; private set; } = null!;
        public SpaceId SpaceId { get; private set; } = null!;
        public string Name { get; private set; } = null!;
        public string Slug { get; private set; } = null!;
        public bool IsDisabled { get; private set; }
        public string? VariableSetId { get; private set; }
        public string? DeploymentProcessId { get; private set; }
        public string ProjectGroupId { get; private set; } = null!;
        public string LifecycleId { get; private set; } = null!;
        public bool AutoCreateRelease { get; private set; }
        public bool DiscreteChannelRelease { get; private set; }
        public string? ClonedFromProjectId { get; private set; }

        public FeatureToggleClientIdentifierSigningKey? PrimaryFeatureToggleClientIdentifierSigningKey { get; private set; }
        public FeatureToggleClientIdentifierSigningKey? ExpiringFeatureToggleClientIdentifierSigningKey { get; private set; }

        /// <summary>
        /// The tags given to this project, one row each.
        /// </summary>
        public IReadOnlySet<ProjectTag> Tags { get; private set; } = new HashSet<ProjectTag>();

        /// <summary>
        /// The library variable sets this project includes, one row each.
        /// </summary>
        public List<ProjectLibraryVariableSet> LibraryVariableSets { get; private set; } = new();

        JsonColumn Json { get; set; } = new();

        [NotMapped]
        public string Description
        {
            get => Json.Description;
            private set => Json.Description = value;
        }

        [NotMapped]
        public bool? ExecuteDeploymentsOnResilientPipeline
        {
            get => Json.ExecuteDeploymentsOnResilientPipeline;
            private set => Json.ExecuteDeploymentsOnResilientPipeline = value;
        }

        [NotMapped]
        public string? DeploymentSettingsId
        {
            get => Json.DeploymentSettingsId;
            private set => Json.DeploymentSettingsId = value;
        }

        [NotMapped]
        public PersistenceSettings PersistenceSettings
        {
            get => Json.PersistenceSettings;
            private set => Json.PersistenceSettings = value;
        }

        [NotMapped]
        public bool IsVersionControlled => PersistenceSettings is GitPersistenceSettings;

        [NotMapped]
        public ReferenceCollection UsedPackages => Json.UsedPackages;

        /// <summary>Ids of lifecycles the project takes in beyond its own, such as an ephemeral environment channel's.</summary>
        [NotMapped]
        public ReferenceCollection IncludedLifecycles => Json.IncludedLifecycles;

        [NotMapped]
        public TenantedDeploymentMode TenantedDeploymentMode
        {
            get => Json.TenantedDeploymentMode;
            private set => Json.TenantedDeploymentMode = value;
        }

        [NotMapped]
        public List<ActionTemplateParameter> Templates => Json.Templates;

        [NotMapped]
        public ReleaseCreationStrategy? ReleaseCreationStrategy
        {
            get => Json.ReleaseCreationStrategy;
            private set => Json.ReleaseCreationStrategy = value;
        }

        [NotMapped]
        public HashSet<AutoDeployReleaseOverride> AutoDeployReleaseOverrides => Json.AutoDeployReleaseOverrides;

        [NotMapped]
        public LogoAttachmentKey? LogoAttachmentKey
        {
            get => Json.LogoAttachmentKey;
            private set => Json.LogoAttachmentKey = value;
        }

        [NotMapped]
        public LogoAttachmentMimeType? LogoAttachmentMimeType
        {
            get => Json.LogoAttachmentMimeType;
            private set => Json.LogoAttachmentMimeType = value;
        }

        [NotMapped]
        public Icon? Icon
        {
            get => Json.Icon;
            private set => Json.Icon = value;
        }

        [NotMapped]
        public bool AllowIgnoreChannelRules
        {
            get => Json.AllowIgnoreChannelRules;
            private set => Json.AllowIgnoreChannelRules = value;
        }

        [NotMapped]
        public RunbookId? ProvisioningRunbookId
        {
            get => Json.ProvisioningRunbookId;
            private set => Json.ProvisioningRunbookId = value;
        }

        [NotMapped]
        public RunbookId? DeprovisioningRunbookId
        {
            get => Json.DeprovisioningRunbookId;
            private set => Json.DeprovisioningRunbookId = value;
        }

        [NotMapped]
        public bool CombineHealthAndSyncStatusInDashboardLiveStatus
        {
            get => Json.CombineHealthAndSyncStatusInDashboardLiveStatus;
            private set => Json.CombineHealthAndSyncStatusInDashboardLiveStatus = value;
        }

        [NotMapped]
        public PowerShellEdition? DefaultPowerShellEdition
        {
            get => Json.DefaultPowerShellEdition;
            private set => Json.DefaultPowerShellEdition = value;
        }

        [NotMapped]
        public VersioningStrategy? VersioningStrategy
        {
            get => Json.VersioningStrategy;
            private set => Json.VersioningStrategy = value;
        }

        [NotMapped]
        public UnresolvedProjectTemplateDetails? ProjectTemplateDetails
        {
            get => Json.ProjectTemplateDetails;
            private set => Json.ProjectTemplateDetails = value;
        }

        /// <summary>
        /// The ids of the included library variable sets, in the order they were included.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public ReferenceCollection IncludedLibraryVariableSetIds => new(LibraryVariableSets.Select(l => l.LibraryVariableSetId));

        /// <summary>
        /// Tenanted deployments need a tenanted or mixed mode; untenanted ones an untenanted or mixed
        /// mode.
        /// </summary>
        public bool CanPerformTenantedDeployments() => TenantedDeploymentMode != TenantedDeploymentMode.Untenanted;

        public bool CanPerformUntenantedDeployments() => TenantedDeploymentMode != TenantedDeploymentMode.Tenanted;

        public IEnumerable<string> GetTagIds() => Tags.Select(t => t.TagId);

        [JsonIgnore]
        public string OwnerEntityName => nameof(Project);

        [MemberNotNull(nameof(SpaceId))]
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId ?? throw new DomainException("Project space ID must not be null");
        }

        public void ChangeName(string name)
        {
            var oldName = Name;
            ChangeNameWithoutDomainEvents(name);
            if (oldName != null && oldName != Name)
                DomainEvents.Raise(new ProjectNameChangedDomainEvent(Id.ToProjectId()));
        }

        [MemberNotNull(nameof(Name))]
        void ChangeNameWithoutDomainEvents(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new DomainException("Project names must not be null or empty");
            if (string.Equals(name.Trim(), "all", StringComparison.OrdinalIgnoreCase))
                throw new DomainException("Project names must not equal 'all'");
            if (name.Trim().Length > 200)
                throw new DomainException("Project name length must be between 1 and 200 characters inclusive");

            Name = name.Trim();
        }

        public void ChangeSlug(string slug)
        {
            Ensure.IsNotAll(slug, nameof(slug));
            Ensure.SlugIsValid(slug);
            var oldSlug = Slug;
            Slug = slug;
            if (oldSlug != null && oldSlug != slug)
                DomainEvents.Raise(new ProjectSlugChangedDomainEvent(Id.ToProjectId()));
        }

        [MemberNotNull(nameof(Description))]
        public void ChangeDescription(string? description)
        {
            Description = description.TrimAndVerifyLengthLessThan(10 * 1024) ?? string.Empty;
        }

        public void Disable() => IsDisabled = true;

        public void Enable() => IsDisabled = false;

        [MemberNotNull(nameof(ProjectGroupId))]
        public void ChangeProjectGroupId(string projectGroupId)
        {
            if (string.IsNullOrWhiteSpace(projectGroupId))
                throw new DomainException("A project must belong to a project group");
            ProjectGroupId = projectGroupId;
        }

        [MemberNotNull(nameof(LifecycleId))]
        public void ChangeLifecycleId(string lifecycleId)
        {
            if (string.IsNullOrWhiteSpace(lifecycleId))
                throw new DomainException("A project must have a lifecycle");
            LifecycleId = lifecycleId;
        }

        public void ChangeVariableSetId(string? variableSetId) => VariableSetId = variableSetId;

        public void ChangeDeploymentProcessId(string? deploymentProcessId) => DeploymentProcessId = deploymentProcessId;

        public void ChangeDeploymentSettingsId(string? deploymentSettingsId) => DeploymentSettingsId = deploymentSettingsId;

        public void ChangeClonedFromProjectId(string? clonedFromProjectId) => ClonedFromProjectId = clonedFromProjectId;

        public void ChangeAutoCreateRelease(bool autoCreateRelease) => AutoCreateRelease = autoCreateRelease;

        public void ChangeDiscreteChannelRelease(bool discreteChannelRelease) => DiscreteChannelRelease = discreteChannelRelease;

        public void ChangeExecuteDeploymentsOnResilientPipeline(bool? executeDeploymentsOnResilientPipeline)
            => ExecuteDeploymentsOnResilientPipeline = executeDeploymentsOnResilientPipeline;

        public void ChangeTenantedDeploymentMode(TenantedDeploymentMode tenantedDeploymentMode) => TenantedDeploymentMode = tenantedDeploymentMode;

        public void ChangeAllowIgnoreChannelRules(bool allowIgnoreChannelRules) => AllowIgnoreChannelRules = allowIgnoreChannelRules;

        public void ChangeCombineHealthAndSyncStatusInDashboardLiveStatus(bool combine) => CombineHealthAndSyncStatusInDashboardLiveStatus = combine;

        public void ChangePersistenceSettings(PersistenceSettings persistenceSettings)
            => PersistenceSettings = persistenceSettings ?? throw new DomainException("A project must have persistence settings");

        public void ChangeReleaseCreationStrategy(ReleaseCreationStrategy? releaseCreationStrategy) => ReleaseCreationStrategy = releaseCreationStrategy;

        public void ChangeVersioningStrategy(VersioningStrategy? versioningStrategy) => VersioningStrategy = versioningStrategy;

        public void ChangeProjectTemplateDetails(UnresolvedProjectTemplateDetails? projectTemplateDetails) => ProjectTemplateDetails = projectTemplateDetails;

        /// <summary>
        /// A null runbook clears the provisioning runbook.
        /// </summary>
        public void ChangeProvisioningRunbook(Runbook? runbook) => ProvisioningRunbookId = runbook?.Id.ToLegacyStringId().ToRunbookId();

        public void ChangeDeprovisioningRunbook(Runbook? runbook) => DeprovisioningRunbookId = runbook?.Id.ToLegacyStringId().ToRunbookId();

        public void ChangeDefaultPowerShellEdition(PowerShellEdition? defaultPowerShellEdition) => DefaultPowerShellEdition = defaultPowerShellEdition;

        /// <summary>
        /// From now on the project's process (and, as the settings say, its variables and
        /// runbooks) is kept in the Git repository the settings name.
        /// </summary>
        public void ConvertToVersionControlled(GitPersistenceSettings persistenceSettings)
        {
            if (PersistenceSettings is GitPersistenceSettings)
                throw new DomainException("The project is already version controlled");
            PersistenceSettings = persistenceSettings ?? throw new DomainException("A version-controlled project needs its Git settings");
        }

        /// <summary>
        /// Replaces the included library variable sets; an id given twice is included once.
        /// </summary>
        public void ChangeIncludedLibraryVariableSetIds(ReferenceCollection libraryVariableSetIds)
        {
            LibraryVariableSets = libraryVariableSetIds
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => new ProjectLibraryVariableSet(Id, id))
                .ToList();
        }

        public void ChangeTemplates(IEnumerable<ActionTemplateParameter> templates)
        {
            var newTemplates = templates.ToList();
            Json.Templates.Clear();
            Json.Templates.AddRange(newTemplates);
        }

        IReadOnlyList<ActionTemplateParameter> Octopus.Core.Model.Variables.IHaveTemplates.Templates => Templates;
        void Octopus.Core.Model.Variables.IHaveTemplates.ChangeTemplates(IReadOnlyList<ActionTemplateParameter> newTemplates) => ChangeTemplates(newTemplates);

        public void ChangeAutoDeployReleaseOverrides(IEnumerable<AutoDeployReleaseOverride> autoDeployReleaseOverrides)
        {
            var newOverrides = autoDeployReleaseOverrides.ToList();
            Json.AutoDeployReleaseOverrides.Clear();
            Json.AutoDeployReleaseOverrides.UnionWith(newOverrides);
        }

        public void ChangeTags(IEnumerable<ProjectTag> tags)
        {
            Tags = new HashSet<ProjectTag>(tags);
        }

        /// <summary>
        /// An uploaded logo replaces any icon, and an icon replaces any uploaded logo.
        /// </summary>
        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
            Icon = null;
        }

        public void ChangeIconLogo(string iconId, string color)
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            Icon = new Icon(iconId, color);
        }

        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
        }

        /// <summary>
        /// Gives the project its first signing key; a project that has one keeps it.
        /// </summary>
        public void InitializeFeatureToggleClientIdentifierSigningKey()
        {
            PrimaryFeatureToggleClientIdentifierSigningKey ??= FeatureToggleClientIdentifierSigningKey.Create();
        }

        /// <summary>
        /// Retires the primary key (it stays as the expiring key, marked with the time, so clients
        /// holding identifiers it signed keep working) and makes a new primary key. While a rotation
        /// is under way, starting again changes nothing, so the retiring key is never lost.
        /// </summary>
        public void StartFeatureToggleClientIdentifierSigningKeyRotation(DateTimeOffset now)
        {
            if (ExpiringFeatureToggleClientIdentifierSigningKey is not null)
                return;

            ExpiringFeatureToggleClientIdentifierSigningKey = PrimaryFeatureToggleClientIdentifierSigningKey;
            ExpiringFeatureToggleClientIdentifierSigningKey?.Expire(now);
            PrimaryFeatureToggleClientIdentifierSigningKey = FeatureToggleClientIdentifierSigningKey.Create();
        }

        /// <summary>
        /// Drops the expiring key: identifiers it signed are no longer accepted.
        /// </summary>
        public void CompleteFeatureToggleClientIdentifierSigningKeyRotation()
        {
            ExpiringFeatureToggleClientIdentifierSigningKey = null;
        }

        /// <summary>
        /// "Rotating" while an expiring key is held, otherwise "NotRotating".
        /// </summary>
        public string GetFeatureToggleClientIdentifierRotationState() =>
            ExpiringFeatureToggleClientIdentifierSigningKey is null ? "NotRotating" : "Rotating";

        /// <summary>
        /// Everything in this class is stored in the single Json column.
        /// </summary>
        [GenerateIDeepCloneable]
        internal partial class JsonColumn
        {
            public string Description { get; set; } = string.Empty;
            public bool? ExecuteDeploymentsOnResilientPipeline { get; set; }
            public string? DeploymentSettingsId { get; set; }
            public PersistenceSettings PersistenceSettings { get; set; } = new DatabasePersistenceSettings();
            public ReferenceCollection UsedPackages { get; set; } = new();
            public ReferenceCollection IncludedLifecycles { get; set; } = new();
            public TenantedDeploymentMode TenantedDeploymentMode { get; set; }
            public List<ActionTemplateParameter> Templates { get; set; } = new();
            public ReleaseCreationStrategy? ReleaseCreationStrategy { get; set; }
            public HashSet<AutoDeployReleaseOverride> AutoDeployReleaseOverrides { get; set; } = new();
            public LogoAttachmentKey? LogoAttachmentKey { get; set; }
            public LogoAttachmentMimeType? LogoAttachmentMimeType { get; set; }
            public Icon? Icon { get; set; }
            public bool AllowIgnoreChannelRules { get; set; }
            public RunbookId? ProvisioningRunbookId { get; set; }
            public RunbookId? DeprovisioningRunbookId { get; set; }
            public bool CombineHealthAndSyncStatusInDashboardLiveStatus { get; set; }
            public PowerShellEdition? DefaultPowerShellEdition { get; set; }
            public VersioningStrategy? VersioningStrategy { get; set; }
            public UnresolvedProjectTemplateDetails? ProjectTemplateDetails { get; set; }
        }
    }
}
