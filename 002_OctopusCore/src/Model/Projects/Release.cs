/*
 * Models a release as an aggregate. Its scalar fields (id, space, project, channel, version,
 * snapshot ids, assembly time, git ref) map to their own columns, while most of its content lives
 * in a nested JsonColumn object reached through [NotMapped] pass-through properties. Change*
 * methods validate custom fields, replace list contents in place or swap whole values, and raise a
 * domain event when a version that was already set is changed. Defects are appended to a list, and
 * only the latest one decides whether the release has an unresolved defect. ContributeVariables
 * writes release id, number, timestamps, notes, git details and custom fields into a variable
 * collection.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Features.Releases.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    [SkipAutomaticAuditing]
    [UniqueConstraint("ReleaseVersionUnique", "A release of this project with this version already exists; please rename the existing release or choose a new version.", nameof(Version), nameof(ProjectId))]
    public class Release : Aggregate, IDocument<ReleaseId>, INamed, ISnapshot, IContributeVariables, IRelatedDocuments, ICanChangeSpace, IMayHaveSpace
    {
        internal const string IdPrefix = "Releases";
        /// <summary>
        /// Name under which ReleaseEntityTypeConfiguration configures the protected Json property.
        /// </summary>
        public const string JsonColumnName = "Json";

        /// <summary>
        /// Column length limits; the variable set and deployment process snapshot limits are
        /// applied as column lengths by ReleaseEntityTypeConfiguration.
        /// </summary>
        public const int ProjectVariableSetSnapshotIdMaxLength = 150;
        public const int ProjectDeploymentProcessSnapshotIdMaxLength = 150;
        public const int ProvisioningRunbookProcessIdMaxLength = 150;
        public const int DeprovisioningRunbookProcessIdMaxLength = 150;

        /// <summary>
        /// Assigns every mapped column and the JSON object directly, with no validation and no
        /// domain events; the public constructor chains into it.
        /// </summary>
        Release(ReleaseId id,
            SpaceId spaceId,
            ProjectId projectId,
            ChannelId channelId,
            string version,
            string? projectVariableSetSnapshotId,
            DeploymentProcessIdentifier projectDeploymentProcessSnapshotId,
            JsonColumn json,
            DateTimeOffset assembled,
            string? gitRef)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            ChannelId = channelId;
            Version = version;
            ProjectVariableSetSnapshotId = projectVariableSetSnapshotId;
            ProjectDeploymentProcessSnapshotId = projectDeploymentProcessSnapshotId;
            Json = json;
            Assembled = assembled;
            GitRef = gitRef;
        }

        /// <summary>
        /// Builds a new release from its settings; the process snapshot id is set afterwards
        /// through ChangeProjectDeploymentProcessSnapshotId.
        /// </summary>
        public Release(ReleaseId id,
            SpaceId spaceId,
            ProjectId projectId,
            ChannelId channelId,
            string? version,
            ReleaseDeploymentSettings releaseDeploymentSettings,
            DateTimeOffset? releaseCreated,
            string? releaseNotes,
            SnapshotGitReference? versionControlReference)
            : this(id, spaceId, projectId, channelId, version!, null, null!, new JsonColumn(releaseDeploymentSettings), releaseCreated ?? default, null)
        {
            // ReleaseNotes writes into Json, so it can only be set after the chained constructor
            // has created the JsonColumn; a null releaseCreated was already stored as
            // default(DateTimeOffset) in Assembled.
            ReleaseNotes = releaseNotes;
            // A null reference keeps the empty SnapshotGitReference created by JsonColumn, and
            // GitRef stays null.
            if (versionControlReference is not null)
                ChangeVersionControlReference(versionControlReference);
        }

        public ReleaseId Id { get; protected internal set; }
        /// <summary>
        /// The snapshot interface sees the id as its plain string value.
        /// </summary>
        string ISnapshot.Id => Id.Value;
        public SpaceId SpaceId { get; private set; }
        [AuditRelated]
        public ProjectId ProjectId { get; private set; }
        public ChannelId ChannelId { get; private set; }
        public string Version { get; private set; }

        [JsonIgnore]
        public string Name => Version;

        /// <summary>
        /// Each [NotMapped] property below reads and writes the matching JsonColumn member, so it
        /// is persisted only inside the Json column, not as a column of its own.
        /// </summary>
        [NotMapped]
        public string? ReleaseNotes { get => Json.ReleaseNotes; private set => Json.ReleaseNotes = value; }

        /// <summary>
        /// Limits enforced by ChangeCustomFields: a dictionary of 11 entries, or any key or value
        /// of 151 characters, is rejected.
        /// </summary>
        const int MaxCustomFieldsCount = 10;
        const int MaxCustomFieldsKeyLength = 150;
        const int MaxCustomFieldsValueLength = 150;

        [NotMapped]
        public Dictionary<string, string> CustomFields { get => Json.CustomFields; protected set => Json.CustomFields = value; }
        /// <summary>
        /// Also the source of both the Created and CreatedUtc variables.
        /// </summary>
        public DateTimeOffset Assembled { get; set; }

        [NotMapped]
        public List<Defect> ReleaseDefects { get => Json.ReleaseDefects; private set => Json.ReleaseDefects = value; }

        [NotMapped]
        public ReleaseDeploymentSettings DeploymentSettings { get => Json.DeploymentSettings; private set => Json.DeploymentSettings = value; }

        public string? ProjectVariableSetSnapshotId { get; set; }
        /// <summary>
        /// Converted by DeploymentProcessIdentifierValueConverter; the public constructor leaves it
        /// null until ChangeProjectDeploymentProcessSnapshotId is called.
        /// </summary>
        public DeploymentProcessIdentifier ProjectDeploymentProcessSnapshotId { get; private set; }

        [NotMapped]
        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get => Json.LibraryVariableSetSnapshots; set => Json.LibraryVariableSetSnapshots = value; }

        [NotMapped]
        public List<PackageStepVersion> SelectedPackages { get => Json.SelectedPackages; private set => Json.SelectedPackages = value; }

        [NotMapped]
        public List<ReleasePackageVersionBuildInformation> BuildInformation { get => Json.BuildInformation; private set => Json.BuildInformation = value; }

        [NotMapped]
        public List<GitResourceStepReference> SelectedGitResourceReferences { get => Json.SelectedGitResourceReferences; private set => Json.SelectedGitResourceReferences = value; }

        [NotMapped]
        public SnapshotGitReference VersionControlReference { get => Json.VersionControlReference; private set => Json.VersionControlReference = value; }

        [NotMapped, JsonIgnore]
        public List<string> ProcessTemplateVariableSetSnapshotIds { get => Json.ProcessTemplateVariableSetSnapshotIds; set => Json.ProcessTemplateVariableSetSnapshotIds = value; }

        /// <summary>
        /// Read-only here; only ChangeProjectTemplateVersionId writes it.
        /// </summary>
        [NotMapped, JsonIgnore]
        public ProjectTemplateVersionIdentifier? ProjectTemplateVersionId => Json.ProjectTemplateVersionId;

        /// <summary>
        /// Mapped copy of VersionControlReference.GitRef in its own column; apart from
        /// construction, only ChangeVersionControlReference sets it, always together with the JSON
        /// value.
        /// </summary>
        [JsonIgnore]
        public string? GitRef { get; private set; }

        /// <summary>
        /// One pair per library variable set snapshot, each typed as VariableSet.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments => LibraryVariableSetSnapshots.Select(s => (s.VariableSetSnapshotId, typeof(VariableSet)));

        /// <summary>
        /// Backing object for all [NotMapped] state; replacing it replaces all of those values at
        /// once.
        /// </summary>
        protected JsonColumn Json { get; set; }

        public void ChangeSpaceId(SpaceId spaceId) => SpaceId = spaceId;

        public void ChangeProjectId(ProjectId projectId) => ProjectId = projectId;

        public override string ToString() => Version;

        /// <summary>
        /// Refuses a new defect while the latest one is Unresolved; the status argument is stored
        /// as given, so a defect can also be recorded as already Resolved.
        /// </summary>
        public void ReportDefect(string description, DefectStatus status)
        {
            if (HasUnresolvedDefect()) throw new AlreadyHasUnresolvedDefectException();
            ReleaseDefects.Add(new Defect(description, status));
        }
        /// <summary>
        /// Acts only on the latest defect: returns null when there is none, throws if it is already
        /// resolved, otherwise sets it to Resolved in place and returns it.
        /// </summary>
        public Defect? ResolveDefect()
        {
            var defect = GetLatestDefect();
            if (defect == null) return null;
            if (defect.Status == DefectStatus.Resolved) throw new DefectAlreadyResolvedException();
            defect.Status = DefectStatus.Resolved;
            return defect;
        }
        /// <summary>
        /// Latest means the last entry in the list, the one most recently added.
        /// </summary>
        public Defect? GetLatestDefect() => ReleaseDefects.LastOrDefault();

        public bool HasUnresolvedDefect()
        {
            var latestDefect = GetLatestDefect();
            return latestDefect != null && latestDefect.Status == DefectStatus.Unresolved;
        }

        public ICollection<PackageStepVersion> GetSelectedPackageVersions(DeploymentAction action)
        {
            // Matches packages to the action by name only and returns a new list, so adding or
            // removing entries there does not change the release.
            return SelectedPackages.Where(pkg => pkg.ActionName == action.Name).ToList();
        }

        public ICollection<GitResourceStepReference> GetSelectedGitResourceReferences(DeploymentAction action)
        {
            return SelectedGitResourceReferences.Where(pkg => pkg.ActionName == action.Name).ToList();
        }

        public void ContributeVariables(VariableCollection variables)
        {
            // Id?.Value yields a null variable value for a release without an id.
            variables.Add(SpecialVariables.Release.Id, Id?.Value);
            variables.Add(SpecialVariables.Release.Number, Version);
            // Created uses the full date/time pattern in local time and the current culture;
            // CreatedUtc uses the default DateTimeOffset string without converting the offset.
            variables.Add(SpecialVariables.Release.Created, Assembled.ToLocalTime().ToString("F"));
            variables.Add(SpecialVariables.Release.CreatedUtc, Assembled.ToString());
            variables.Add(SpecialVariables.Release.Notes, ReleaseNotes);
            ContributeGitVariables(variables);
            ContributeCustomFields(variables);
        }

        private void ContributeGitVariables(VariableCollection variables)
        {
            // No git variables are added when there is no reference or the reference has no ref.
            if (VersionControlReference is null || VersionControlReference.GitRef == null)
                return;

            var gitRef = VersionControlReference.GitRef.ToGitRef();
            // A missing commit is written as an empty string rather than null.
            variables.Add(SpecialVariables.Release.Git.CommitHash, VersionControlReference.GitCommit ?? string.Empty);
            variables.Add(SpecialVariables.Release.Git.Ref, gitRef.ToCanonicalName());
            // A branch ref adds BranchName and a tag ref adds TagName, each with the short name;
            // any other ref type gets only CommitHash and Ref.
            switch (gitRef)
            {
                case GitBranch:
                    {
                        variables.Add(SpecialVariables.Release.Git.BranchName, gitRef.ToShortName());
                        break;
                    }
                case GitTag:
                    {
                        variables.Add(SpecialVariables.Release.Git.TagName, gitRef.ToShortName());
                        break;
                    }
            }
        }

        private void ContributeCustomFields(VariableCollection variables)
        {
            if (CustomFields.Count == 0)
                return;

            foreach (var customField in CustomFields)
            {
                // Each custom field becomes its own variable, named from its key.
                variables.Add(SpecialVariables.Release.CustomFields.Field(customField.Key), customField.Value);
            }
        }

        /// <summary>
        /// The event is raised only when a version was already set. The first assignment on a new
        /// release, where Version is null or empty, raises nothing; later changes raise
        /// ReleaseVersionChangedDomainEvent, even when the new value is the same.
        /// </summary>
        public void ChangeVersion(string version)
        {
            var versionSpecified = !string.IsNullOrEmpty(Version);
            Version = version;

            if (versionSpecified)
            {
                DomainEvents.Raise(new Core.Model.Releases.ReleaseVersionChangedDomainEvent(Id));
            }
        }

        public void ChangeChannelId(ChannelId channelId)
        {
            ChannelId = channelId;
        }

        public void ChangeReleaseNotes(string releaseNotes)
        {
            ReleaseNotes = releaseNotes;
        }

        /// <summary>
        /// A null argument clears both VersionControlReference and GitRef, which leaves
        /// ContributeGitVariables with nothing to add.
        /// </summary>
        public void ChangeVersionControlReference(SnapshotGitReference versionControlReference)
        {
            VersionControlReference = versionControlReference;
            GitRef = versionControlReference?.GitRef;
        }

        public void ChangeProjectDeploymentProcessSnapshotId(DeploymentProcessDatabaseId projectDeploymentProcessSnapshotId)
        {
            ProjectDeploymentProcessSnapshotId = projectDeploymentProcessSnapshotId;
        }

        public void ChangeDeploymentSettings(ReleaseDeploymentSettings releaseDeploymentSettings)
        {
            DeploymentSettings = releaseDeploymentSettings;
        }

        /// <summary>
        /// Replaces the contents of the existing list instead of storing the argument, so later
        /// edits to the caller's list do not reach the release.
        /// </summary>
        public void ChangeSelectedPackaged(List<PackageStepVersion> selectedPackages)
        {
            SelectedPackages.Clear();
            SelectedPackages.AddRange(selectedPackages);
        }

        public void ChangeSelectedGitResourceReferences(List<GitResourceStepReference> selectedGitResourceReferences)
        {
            SelectedGitResourceReferences.Clear();
            SelectedGitResourceReferences.AddRange(selectedGitResourceReferences);
        }

        public void ChangeProjectVariableSetSnapshotId(string? projectVariableSetSnapshotId)
        {
            ProjectVariableSetSnapshotId = projectVariableSetSnapshotId;
        }

        public void ChangeLibraryVariableSetSnapshots(List<LibraryVariableSetSnapshot> libraryVariableSetSnapshots)
        {
            LibraryVariableSetSnapshots.Clear();
            LibraryVariableSetSnapshots.AddRange(libraryVariableSetSnapshots);
        }

        /// <summary>
        /// Stores the caller's list itself rather than copying its contents, so the release and the
        /// caller share one list.
        /// </summary>
        public void ChangeBuildInformation(List<ReleasePackageVersionBuildInformation> buildInformation)
        {
            BuildInformation = buildInformation;
        }

        /// <summary>
        /// All checks run before anything is assigned, so a rejected dictionary leaves the existing
        /// custom fields as they were.
        /// </summary>
        public void ChangeCustomFields(Dictionary<string, string> customFields)
        {
            if (customFields is null)
                throw new ArgumentNullException(nameof(customFields), "Custom fields cannot be null.");

            if (customFields.Count > MaxCustomFieldsCount)
                throw new DomainException($"Custom fields cannot contain more than {MaxCustomFieldsCount} entries.");

            foreach (var kvp in customFields)
            {
                if (kvp.Value is null)
                    throw new DomainException("Custom field values cannot be null.");
                if (kvp.Key.Length > MaxCustomFieldsKeyLength)
                    throw new DomainException($"Custom field key '{kvp.Key}' exceeds the maximum length of {MaxCustomFieldsKeyLength} characters.");
                if (kvp.Value.Length > MaxCustomFieldsValueLength)
                    throw new DomainException($"Custom field value for key '{kvp.Key}' exceeds the maximum length of {MaxCustomFieldsValueLength} characters.");
            }

            // A copy, so later edits to the caller's dictionary cannot bypass the checks above.
            CustomFields = new Dictionary<string, string>(customFields);
        }

        public void ChangeProjectTemplateVersionId(ProjectTemplateVersionIdentifier? projectTemplateVersionId)
        {
            Json.ProjectTemplateVersionId = projectTemplateVersionId;
        }

        /// <summary>
        /// The release-specific event is raised before the base deletion handling runs.
        /// </summary>
        public override void RaiseDeleted()
        {
            DomainEvents.Raise(new ReleaseDeletedDomainEvent(this));
            base.RaiseDeleted();
        }

        /// <summary>
        /// Everything serialized into the single Json column. The constructor gives every
        /// collection and the git reference a non-null empty value, while ReleaseNotes and
        /// ProjectTemplateVersionId start null.
        /// </summary>
        public class JsonColumn
        {
            public JsonColumn(ReleaseDeploymentSettings deploymentSettings)
            {
                ReleaseDefects = new List<Core.Model.Projects.Defect>();
                DeploymentSettings = deploymentSettings;
                LibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();
                SelectedPackages = new List<PackageStepVersion>();
                BuildInformation = new List<ReleasePackageVersionBuildInformation>();
                SelectedGitResourceReferences = new List<GitResourceStepReference>();
                VersionControlReference = new SnapshotGitReference();
                ProcessTemplateVariableSetSnapshotIds = new List<string>();
                CustomFields = new Dictionary<string, string>();
            }

            public string? ReleaseNotes { get; set; }
            public List<Core.Model.Projects.Defect> ReleaseDefects { get; set; }
            public ReleaseDeploymentSettings DeploymentSettings { get; set; }
            public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; }
            public List<PackageStepVersion> SelectedPackages { get; set; }
            public List<ReleasePackageVersionBuildInformation> BuildInformation { get; set; }
            public List<GitResourceStepReference> SelectedGitResourceReferences { get; set; }
            public SnapshotGitReference VersionControlReference { get; set; }
            public List<string> ProcessTemplateVariableSetSnapshotIds { get; set; }
            public ProjectTemplateVersionIdentifier? ProjectTemplateVersionId { get; set; }
            public Dictionary<string, string> CustomFields { get; set; }
        }
    }
}
