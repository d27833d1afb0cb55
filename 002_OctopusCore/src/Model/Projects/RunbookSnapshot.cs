/*
 * Models a named snapshot of a runbook within a project and space: its frozen process, project and
 * library variable set snapshots, selected package versions and Git references. Scalar members map
 * to their own columns, while the lists and several ids live in one nested JsonColumn object that
 * the [NotMapped] properties read and write through. Changes go through Change* methods.
 * ChangeName raises a rename domain event only when the name really changes and an Id exists, and
 * RaiseDeleted raises a deletion event before the base handling. The snapshot also exposes its id,
 * name and notes as special variables and filters selected packages and Git resources per
 * deployment action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.RunbookSnapshots;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Serialization.ExportModel.RuntimeConversion;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// A representation of a Runbook along with its frozen variables, runbook steps and packages
    /// </summary>
    [UniqueConstraint("SnapshotNameUnique", "A snapshot of this runbook with this name already exists; please rename the existing snapshot or choose a new name.", new[] { nameof(Name), nameof(RunbookId), nameof(ProjectId) })]
    [SkipAutomaticAuditing]
    public class RunbookSnapshot : Aggregate, IDocument, ISnapshot, IContributeVariables, IRelatedDocuments, ICanChangeSpace, IMayHaveSpace, IHaveProject
    {
        // Read by the entity configuration as the Id column length.
        public const int IdMaxLengthOverride = 150; // Override default 50 chars limit
        // Holds every [NotMapped] value below, and the entity configuration maps it by the name in
        // JsonColumnName through a JSON value converter. It is init-only, so code changes its
        // members rather than swapping the object.
        JsonColumn Json { get; init; } = new();

        // Used by JSON deserialization and by both public constructors. It stamps Assembled with
        // the current UTC time and replaces three of the JsonColumn's lists with fresh empty ones,
        // so they are not null on a new instance.
        [JsonConstructor]
        protected RunbookSnapshot()
        {
            Assembled = DateTimeOffset.UtcNow;
            SelectedPackages = new List<PackageStepVersion>();
            LibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();
            SelectedGitResourceReferences = new List<GitResourceStepReference>();
        }

        // Creates a snapshot that carries notes but no frozen process id; only the runbook id's
        // string value is stored.
        public RunbookSnapshot(string id, SpaceId spaceId, string name, ProjectId projectId, RunbookId runbookId, string notes)
            : this()
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Name = name;
            RunbookId = runbookId.Value;
            Notes = notes;
        }

        // Records the frozen runbook process instead of notes, so Notes stays null for snapshots
        // built this way.
        public RunbookSnapshot(string id, SpaceId spaceId, string name, ProjectId projectId, RunbookId runbookId, RunbookProcessDatabaseId frozenRunbookProcessId)
            : this()
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Name = name;
            RunbookId = runbookId.Value;
            FrozenRunbookProcessId = frozenRunbookProcessId;
        }

        public SpaceId SpaceId { get; private set; }

        [AuditRelated]
        public ProjectId ProjectId { get; set; }

        // Derived from ProjectId on every read and left out of JSON, so it is never stored
        // separately.
        [JsonIgnore]
        public ProjectPath ProjectPath => ProjectId.ToProjectPath();

        [AuditRelated]
        public string RunbookId { get; private set; }

        // ChangeName treats a null Id as a snapshot without an identity yet and raises no event
        // for it.
        public string Id { get; protected internal set; }

        public string Name { get; private set; }

        public string Notes { get; private set; }

        // Alias of ProjectVariableSetSnapshotId: both read and write the same JsonColumn value, so
        // changing one changes the other.
        public string FrozenProjectVariableSetId
        {
            get => ProjectVariableSetSnapshotId;
            private set => ProjectVariableSetSnapshotId = value;
        }

        public RunbookProcessIdentifier FrozenRunbookProcessId { get; private set; }

        public DateTimeOffset Assembled { get; set; }

        // Kept inside the Json column rather than as its own column, like every [NotMapped]
        // property here.
        [NotMapped]
        public string ProjectVariableSetSnapshotId { get => Json.ProjectVariableSetSnapshotId; set => Json.ProjectVariableSetSnapshotId = value; }

        [NotMapped]
        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get => Json.LibraryVariableSetSnapshots; set => Json.LibraryVariableSetSnapshots = value; }

        // Clears and refills the existing list, so the same list object stays in the JsonColumn
        // and anything else holding it sees the new contents.
        public void ChangeLibraryVariableSetSnapshots(IEnumerable<LibraryVariableSetSnapshot> libraryVariableSetSnapshots)
        {
            LibraryVariableSetSnapshots.Clear();
            LibraryVariableSetSnapshots.AddRange(libraryVariableSetSnapshots);
        }

        [NotMapped]
        public List<PackageStepVersion> SelectedPackages { get => Json.SelectedPackages; private set => Json.SelectedPackages = value; }

        [NotMapped]
        public List<GitResourceStepReference> SelectedGitResourceReferences { get => Json.SelectedGitResourceReferences; private set => Json.SelectedGitResourceReferences = value; }

        [NotMapped]
        public SnapshotGitReference GitReference { get => Json.GitReference; private set => Json.GitReference = value; }

        // Left out of the snapshot's own JSON, but the value is still kept in the JsonColumn.
        [NotMapped]
        [JsonIgnore]
        public List<string> ProcessTemplateVariableSetSnapshotIds { get => Json.ProcessTemplateVariableSetSnapshotIds; set => Json.ProcessTemplateVariableSetSnapshotIds = value; }

        // Read-only here; ChangeProjectTemplateVersionId sets it on the JsonColumn directly.
        [NotMapped]
        [JsonIgnore]
        public ProjectTemplateVersionIdentifier ProjectTemplateVersionId => Json.ProjectTemplateVersionId;

        // Yields one pair per library variable set snapshot, typed as VariableSet; the project
        // variable set snapshot id is not listed.
        [JsonIgnore]
        public IEnumerable<(string relatedDocumentId, System.Type type)> RelatedDocuments => LibraryVariableSetSnapshots.Select(s => (s.VariableSetSnapshotId, typeof(VariableSet)));

        [JsonIgnore]
        string INamed.Name => Name;

        /// <summary>
        /// Gets the JSON database column name.
        /// </summary>
        [JsonIgnore]
        public static string JsonColumnName => "Json";

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        public override string ToString()
        {
            return Name;
        }

        // Exposes Id, Name and Notes as special variables; Notes is null for snapshots made with
        // the process-id constructor unless ChangeNotes has set it.
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.RunbookSnapshot.Id, Id, false);
            variables.Add(SpecialVariables.RunbookSnapshot.Name, Name, false);
            variables.Add(SpecialVariables.RunbookSnapshot.Notes, Notes, false);
        }

        // Matches packages to the action by exact, case-sensitive name and returns a new list, so
        // callers can change it without touching the snapshot. Example: packages for actions "A",
        // "B" and "A" with action "A" give two entries.
        public ICollection<PackageStepVersion> GetSelectedPackageVersions(DeploymentAction action)
        {
            return SelectedPackages.Where(pkg => pkg.ActionName == action.Name).ToList();
        }

        // Same name filter as GetSelectedPackageVersions, applied to Git resource references.
        public ICollection<GitResourceStepReference> GetSelectedGitResourceReferences(DeploymentAction action)
        {
            return SelectedGitResourceReferences.Where(pkg => pkg.ActionName == action.Name).ToList();
        }

        // Yields "Snapshot " plus seven generated characters; a clash is still caught by the
        // SnapshotNameUnique constraint on name, runbook and project.
        public static string GetDefaultName()
        {
            return "Snapshot " + Octopus.Shared.Util.RandomStringGenerator.Generate(7);
        }

        public void ChangeFrozenRunbookProcessId(RunbookProcessDatabaseId frozenRunbookProcessId)
        {
            FrozenRunbookProcessId = frozenRunbookProcessId;
        }

        public void ChangeRunbookId(string runbookId)
        {
            RunbookId = runbookId;
        }

        public void ChangeGitReference(SnapshotGitReference snapshotGitReference)
        {
            GitReference = snapshotGitReference;
        }

        // Returns early when the name is unchanged (ordinal comparison), so a no-op raises no
        // event. The event is also skipped while Id is null, because no runbook snapshot id can be
        // built yet.
        public void ChangeName(string name)
        {
            if (string.Equals(Name, name))
            {
                return;
            }

            Name = name;

            if (Id != null)
            {
                DomainEvents.Raise(new RunbookSnapshotNameChangedDomainEvent(Id.ToRunbookSnapshotId()));
            }
        }

        public void ChangeNotes(string notes)
        {
            Notes = notes;
        }

        /// <summary>
        /// Changes which variable set snapshot this runbook snapshot references.
        /// </summary>
        /// <param name="projectVariableSetSnapshotId">The referenced variable set snapshot id.</param>
        public void ChangeProjectVariableSetSnapshotId(string projectVariableSetSnapshotId)
        {
            ProjectVariableSetSnapshotId = projectVariableSetSnapshotId;
        }

        // Writes the same underlying value as ChangeProjectVariableSetSnapshotId, since
        // FrozenProjectVariableSetId is an alias of it.
        public void ChangeFrozenProjectVariableSetId(string projectVariableSetSnapshotId)
        {
            FrozenProjectVariableSetId = projectVariableSetSnapshotId;
        }

        // Writes straight to the JsonColumn because the public property has no setter.
        public void ChangeProjectTemplateVersionId(ProjectTemplateVersionIdentifier projectTemplateVersionId)
        {
            Json.ProjectTemplateVersionId = projectTemplateVersionId;
        }

        // Raises the snapshot-specific event first, carrying the whole snapshot, then runs the
        // base deletion handling.
        public override void RaiseDeleted()
        {
            DomainEvents.Raise(new RunbookSnapshotDeletedDomainEvent(this));
            base.RaiseDeleted();
        }

        // Persisted payload of the snapshot. DeepClone copies each list element by element, so the
        // clone shares no list with the source, while strings and ProjectTemplateVersionId are
        // assigned directly.
        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string ProjectVariableSetSnapshotId { get; set; }
            public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; } = new List<LibraryVariableSetSnapshot>();
            public List<PackageStepVersion> SelectedPackages { get; set; } = new List<PackageStepVersion>();
            public List<GitResourceStepReference> SelectedGitResourceReferences { get; set; } = new List<GitResourceStepReference>();
            public SnapshotGitReference GitReference { get; set; }
            public List<string> ProcessTemplateVariableSetSnapshotIds { get; set; } = new List<string>();
            public ProjectTemplateVersionIdentifier ProjectTemplateVersionId { get; set; }

            public JsonColumn DeepClone()
            {
                // Null lists and a null GitReference stay null through the null-conditional calls.
                return new JsonColumn
                {
                    ProjectVariableSetSnapshotId = ProjectVariableSetSnapshotId,
                    LibraryVariableSetSnapshots = LibraryVariableSetSnapshots?.Select(s => s.DeepClone()).ToList(),
                    SelectedPackages = SelectedPackages?.Select(s => s.DeepClone()).ToList(),
                    SelectedGitResourceReferences = SelectedGitResourceReferences?.Select(s => s.DeepClone()).ToList(),
                    GitReference = GitReference?.DeepClone(),
                    ProcessTemplateVariableSetSnapshotIds = ProcessTemplateVariableSetSnapshotIds.ToList(),
                    ProjectTemplateVersionId = ProjectTemplateVersionId
                };
            }
        }
    }

    /// <summary>
    /// Domain event raised when a <see cref="RunbookSnapshot"/> is deleted.
    /// </summary>
    public class RunbookSnapshotDeletedDomainEvent : IDomainEvent
    {
        /// <summary>
        /// Holds a reference to the deleted snapshot itself, not a copy.
        /// </summary>
        public RunbookSnapshotDeletedDomainEvent(RunbookSnapshot runbookSnapshot)
        {
            RunbookSnapshot = runbookSnapshot;
        }

        public RunbookSnapshot RunbookSnapshot { get; }
    }
}
