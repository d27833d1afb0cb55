/*
 * Defines the variable collection that projects, library sets and process templates own. The
 * collection is stored as one JSON column, alongside its scope value definitions. The abstract
 * base keeps the list in a shared JsonColumn. Every mutating method edits that list and then
 * raises a VariableSetDeclarationsChangedDomainEvent describing the added and removed
 * declarations, except the read-only ReplaceAllVariables overload, which raises none. Snapshot
 * asks the subclass, through CreateSnapshotInstance, for a copy under a new identifier, then
 * freezes it. HasChangedSinceLastSnapshot compares such a copy with the live set. Audit copies are
 * built from an empty instance filled by PrepareForAudit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Linq;
using Octopus.Core.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables.Events;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Util;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;
using Serilog;

#pragma warning disable NU5104
using Newtonsoft.Json;
#pragma warning restore

namespace Octopus.Core.Model.Variables
{
    // Parent class for ProjectVariables, LibraryVariables etc
    [CompoundId(CompoundIdPrefix)]
    public abstract partial class VariableSet : Aggregate, IHaveSnapshots<VariableSetIdentifier>, IHaveOwnerId, IRelatedDocuments, ICanChangeSpace, INamed, IContributeAuditFilterDocumentTypes
    {
        public const int IdMaxLengthOverride = 150;
        public const string JsonPropertyName = "Json";
        public const string CompoundIdPrefix = "variableset";

        /// <summary>
        /// Subclasses build a same-typed copy carrying their own owner, space and variables under
        /// the given id; Snapshot relies on this and then sets IsFrozen and Version itself.
        /// </summary>
        protected abstract VariableSet CreateSnapshotInstance(VariableSetIdentifier id);

        protected VariableSet() {}

        /// <summary>
        /// Holds the variables and scope value definitions that are stored in the [Json] column.
        /// </summary>
        [JsonIgnore]
        internal virtual JsonColumn Json { get; } = new();

        /// <summary>
        /// Used when deserializing; a null collection becomes an empty one, so Json.Variables is
        /// never null afterwards.
        /// </summary>
        [JsonConstructor]
        protected VariableSet(VariableCollection variables)
        {
            Json.Variables = variables ?? new VariableCollection();
        }

        /// <summary>
        /// Chains to the variables constructor first, so the JSON column is populated before
        /// identity and ownership fields are assigned.
        /// </summary>
        protected VariableSet(SpaceId spaceId,
                              VariableSetOwnerType ownerType,
                              string ownerId,
                              VariableSetIdentifier id,
                              VariableCollection variables = null,
                              string processTemplateSlug = null,
                              string processTemplateVersion = null)
            : this(variables)
        {
            Id = id;
            SpaceId = spaceId;
            OwnerType = ownerType;
            OwnerId = ownerId;
            ProcessTemplateSlug = processTemplateSlug;
            ProcessTemplateVersion = processTemplateVersion;
        }

        public VariableSetIdentifier Id { get; protected internal set; }

        /// <summary>
        /// This is the database id of the entity that owns this variable set.
        /// </summary>
        public string OwnerId { get; private set; }

        public VariableSetOwnerType OwnerType { get; private set; }

        string IHaveOwnerId.OwnerId => OwnerId.ToString();

        /// <summary>
        /// With DefaultValueHandling.Ignore, false is left out of the serialized output, and so are
        /// a Version of 0 and null template fields below.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool IsFrozen { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Version { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ProcessTemplateSlug { get; private set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ProcessTemplateVersion { get; private set; }

        /// <summary>
        /// The getter returns a read-only view over the JSON column's list. The private setter,
        /// used in PrepareForAudit and by deserialization, converts back into a mutable collection.
        /// </summary>
        [OclName("variable")]
        // Variables is now serialized into the JSON document (see above), so we need to make it non-mapped for the reader/writer
        [NotMapped]
        public ReadOnlyVariableCollection Variables
        {
            get => Json.Variables.AsReadOnly();
            private set => Json.Variables = value.ToVariableCollection();
        }

        public SpaceId SpaceId { get; private set; }

        /// <summary>
        /// Specifies the list of document Ids that are related to this document:
        /// the ids used in variable scopes and the values of certificate variables.
        /// </summary>
        public ReferenceCollection RelatedDocumentIds
        {
            // Flattens every value of every scope field across all variables, then appends the raw
            // value of each Certificate-typed variable. For example, a variable scoped to
            // environments e1 and e2 contributes both ids. A certificate variable whose value is
            // c1 contributes c1.
            get
            {
                var variableScopes = Variables.SelectMany(v => v.Scope.Values).SelectMany((IEnumerable<string> x) => x);
                var certificates =
                    Variables.Where(v => v.Type == VariableType.Certificate).Select(v => v.Value);

                return new ReferenceCollection(variableScopes.Concat(certificates));
            }
            private set { }
        }

        /// <summary>
        /// Specifies the values of non-sensitive variables that look like account ids,
        /// related to the SpaceAccount document type.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<(string relatedDocumentId, Type type)> RelatedDocuments =>
            Variables
                .Where(v => !v.IsSensitive && SpaceAccount.LooksLikeAnAccountId(v.Value))
                .Select(v => (v.Value, typeof(SpaceAccount)));

        /// <summary>
        /// The definition of how scope values should be edited in the user interface
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [NotMapped]
        public IReadOnlyList<ScopeValueDefinition> ScopeValueDefinitions
        {
            // The setter copies the incoming list with ToList and passes null through unchanged.
            get => Json.ScopeValueDefinitions;
            private set => Json.ScopeValueDefinitions = value?.ToList();
        }

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public partial class JsonColumn
        {
            public VariableCollection Variables { get; set; } = new();

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public List<ScopeValueDefinition> ScopeValueDefinitions { get; set; }
        }

        /// <summary>
        /// Uses the legacy string form of Id; when Id is null the name is just "Variables ".
        /// </summary>
        [NotMapped]
        string INamed.Name => "Variables " + Id?.ToLegacyStringId();

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Joins the prefix and the owner's Id with a dash, e.g. an owner with id Projects-1 gives
        /// "variableset-Projects-1"; the string overload below builds the same form.
        /// </summary>
        public static string GetIdStringForOwner<TModel, TKey>(TModel owner) where TModel : class, IId<TKey>
        {
            return $"{CompoundIdPrefix}-{owner.Id}";
        }

        public static string GetIdStringForOwner(string ownerId)
        {
            return CompoundIdPrefix + "-" + ownerId;
        }

        /// <summary>
        /// The snapshot id is generated from the current legacy id and this instance, then
        /// converted to the identifier type. The copy is marked frozen and takes the current
        /// Version, so later version bumps on the live set do not affect it.
        /// </summary>
        public IHaveSnapshots<VariableSetIdentifier> Snapshot()
        {
            var snapshotId = IdManipulation.GenerateSnapshotId(Id.ToLegacyStringId(), this).ConvertToDatabaseKeyType<VariableSetIdentifier>();
            var snapshot = CreateSnapshotInstance(snapshotId);
            snapshot.IsFrozen = true;
            snapshot.Version = Version;
            return snapshot;
        }

        /// <summary>
        /// Compares the variables only, as that is the expensive comparison. Everything else is compared in-memory.
        /// </summary>
        public bool HasChangedSinceLastSnapshot(IHaveSnapshots<VariableSetIdentifier> lastSnapshot)
        {
            // The activity is traced only when it runs longer than two milliseconds.
            using var a = ActivitySources.Default.StartActivity("VariableSet.HasChangedSinceLastSnapshot")
                .TraceIfDurationExceeds(TimeSpan.FromMilliseconds(2));

            a.SetTag("octopus.variable_set.id", Id);
            a.SetTag("octopus.parameter.last_snapshot_id", lastSnapshot.Id);

            // The cast assumes the snapshot is a VariableSet; any other IHaveSnapshots
            // implementation throws InvalidCastException here.
            var lastSnapshotVariables = ((VariableSet)lastSnapshot).Variables;

            // A count difference is the cheap early exit: 3 live variables against 4 in the
            // snapshot returns true without serializing anything.
            if (Variables.Count != lastSnapshotVariables.Count)
            {
                Serilog.Log.Debug(
                    "VariableSet {Id} has changed since snapshot {SnapshotId} as the number of variables is different",
                    Id,
                    lastSnapshot.Id);
                a.SetTag("octopus.result", true);
                return true;
            }

            // Both sides are ordered by variable Id before serializing, so the same variables
            // stored in a different order still produce equal strings.
            var currentVariables = JsonConvert.SerializeObject(Variables.OrderBy(v => v.Id).ToList());
            var lastSnapshotSerializeObject = JsonConvert.SerializeObject(lastSnapshotVariables.OrderBy(v => v.Id).ToList());
            var result = currentVariables != lastSnapshotSerializeObject;
            if (result)
            {
                Log.Debug(
                    "VariableSet {Id} has changed since snapshot {SnapshotId} as their serialized representations are different",
                    Id,
                    lastSnapshot.Id);

                // Full Base64-encoded payloads are logged only when this environment variable's
                // value equals this set's OwnerId, limiting the output to one chosen owner.
                if (Environment.GetEnvironmentVariable("OCTOPUS__FeatureToggles__LogOutVariableSet") == OwnerId)
                {
                    Log.Information("VariableSet comparison: {Left} vs {Right}, are equal {Equal}", currentVariables.ToBase64(), lastSnapshotSerializeObject.ToBase64(), currentVariables == lastSnapshotSerializeObject);
                }
            }
            else
            {
                Log.Debug(
                    "VariableSet {Id} has not changed since snapshot {SnapshotId} as their serialized representations are the same",
                    Id,
                    lastSnapshot.Id);
            }
            a.SetTag("octopus.result", result);
            return result;
        }

        /// <summary>
        /// Fills an empty instance from another set, ordering variables by Id so that two audit
        /// copies of the same content list their variables identically. ScopeValueDefinitions is
        /// assigned through its setter, which copies the list.
        /// </summary>
        protected void PrepareForAudit(VariableSet other)
        {
            Id = other.Id;
            OwnerId = other.OwnerId;
            OwnerType = other.OwnerType;
            IsFrozen = other.IsFrozen;
            Version = other.Version;
            Variables = new VariableCollection(other.Variables.OrderBy(v => v.Id)).AsReadOnly();
            SpaceId = other.SpaceId;
            ScopeValueDefinitions = other.ScopeValueDefinitions;
        }

        /// <summary>
        /// The comparison runs against a copy of the old list taken before clearing, using
        /// declaration equality. For example, old {A,B} and new {B,C} give removed [A] and added
        /// [C]; B, present in both, is in neither list.
        /// </summary>
        public void ReplaceAllVariables(VariableCollection collection)
        {
            var invariant = Json.Variables.ToList();
            var removed = invariant.Except(collection, VariableDeclarationEqualityComparer.Instance).ToList();
            var added = collection.Except(invariant, VariableDeclarationEqualityComparer.Instance).ToList();

            Json.Variables.Clear();
            Json.Variables.AddRange(collection);

            DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, added, removed));
        }

        /// <summary>
        /// Swaps the contents without computing differences and raises no domain event, unlike the
        /// VariableCollection overload.
        /// </summary>
        public void ReplaceAllVariables(ReadOnlyVariableCollection collection)
        {
            Json.Variables.Clear();
            Json.Variables.AddRange(collection);
        }

        /// <summary>
        /// Always appends a new declaration and never checks for an existing one with the same
        /// name; use AddOrReplaceVariable for that.
        /// </summary>
        public void AddVariable(string name, string value, bool isSensitive = false)
        {
            var item = new VariableDeclaration(name, value, isSensitive);
            Json.Variables.Add(item);
            DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, [item], []));
        }

        public void AddVariable(VariableDeclaration declaration)
        {
            Json.Variables.Add(declaration);
            DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, [declaration], []));
        }

        /// <summary>
        /// The input is materialized once, so the same items are both added and reported in the
        /// event even if the sequence is lazy.
        /// </summary>
        public void AddVariables(IEnumerable<VariableDeclaration> variables)
        {
            var toAdd = variables.ToList();
            Json.Variables.AddRange(toAdd);
            DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, toAdd, []));
        }

        public void AddOrReplaceVariable(string name, string value, bool isSensitive = false)
        {
            AddOrReplaceVariable(new VariableDeclaration(name, value, isSensitive));
        }

        /// <summary>
        /// AddOrReplace returns the declarations it displaced. The event lists the new declaration
        /// as added and those displaced ones as removed, which can be empty.
        /// </summary>
        public void AddOrReplaceVariable(VariableDeclaration declaration)
        {
            var removed = Json.Variables.AddOrReplace(declaration);
            DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, [declaration], removed.ToList()));
        }

        /// <summary>
        /// AddOrReplaceVariable for each declaration in turn, so a later one in the list replaces
        /// an earlier one that shares its name and scope.
        /// </summary>
        public void AddOrReplaceVariables(IReadOnlyList<VariableDeclaration> declarations)
        {
            // Each declaration raises its own event, so a list of three produces three events, in
            // order.
            foreach (var declaration in declarations)
                AddOrReplaceVariable(declaration);
        }

        /// <summary>
        /// An event is raised only when the declaration was actually found and removed.
        /// </summary>
        public void RemoveVariable(VariableDeclaration declaration)
        {
            if (Json.Variables.Remove(declaration))
            {
                DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, [], [declaration]));
            }
        }

        /// <summary>
        /// The event is raised only when the collection reports the replacement happened, pairing
        /// add with remove.
        /// </summary>
        public void ReplaceVariable(VariableDeclaration remove, VariableDeclaration add)
        {
            if (Json.Variables.Replace(remove, add))
            {
                DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(this, [add], [remove]));
            }
        }

        /// <summary>
        /// Drops referenceId from the given scope field on every variable: scope values {e1,e2}
        /// with referenceId e1 become {e2}. The collection reports what it added and removed, and
        /// an event is raised only if something changed.
        /// </summary>
        public void RemoveScopeFieldsReferencing(ScopeField scopeField, string referenceId)
        {
            var result = Json.Variables.ModifyReferencesInFieldRemovingVariablesWhereAllRefsAreRemoved(scopeField, v => v.Except([referenceId]));
            if (result.WasModified)
            {
                DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(
                                       this,
                                       result.Added,
                                       result.Removed));
            }
        }

        /// <summary>
        /// Keeps only values found in references: scope values {e1,e2} with references {e2,e3}
        /// become {e2}. The reporting and event rules are the same as in
        /// RemoveScopeFieldsReferencing.
        /// </summary>
        public void RemoveScopeFieldsNotReferencing(ScopeField scopeField, IReadOnlySet<string> references)
        {
            var result = Json.Variables.ModifyReferencesInFieldRemovingVariablesWhereAllRefsAreRemoved(scopeField, v => v.Intersect(references));
            if (result.WasModified)
            {
                DomainEvents.Raise(new VariableSetDeclarationsChangedDomainEvent(
                                       this,
                                       result.Added,
                                       result.Removed));
            }
        }

        public override void RaiseDeleted()
        {
            // Checks the pending events first, so calling this twice on one aggregate still queues
            // a single deletion event.
            if (DomainEvents.Any(e => e is VariableSetDeletedDomainEvent))
                return;

            DomainEvents.Raise(new VariableSetDeletedDomainEvent(this));
        }

        public void ChangeOwnerId(string ownerId)
        {
            OwnerId = ownerId;
        }

        public void Freeze()
        {
            IsFrozen = true;
        }

        public void Unfreeze()
        {
            IsFrozen = false;
        }

        /// <summary>
        /// Version is not bounded here; ClearVersion resets it to 0, which is then omitted from
        /// serialized output.
        /// </summary>
        public void IncrementVersion()
        {
            Version += 1;
        }

        public void ClearVersion()
        {
            Version = 0;
        }

        /// <summary>
        /// Unlike the property setter, this calls ToList directly, so a null argument throws
        /// ArgumentNullException.
        /// </summary>
        public void ChangeScopeValueDefinitions(IReadOnlyCollection<ScopeValueDefinition> scopeValueDefinitions)
        {
            ScopeValueDefinitions = scopeValueDefinitions.ToList();
        }

        /// <summary>
        /// Filters audit entries by the compound id prefix shared by all variable sets.
        /// </summary>
        [JsonIgnore]
        public static string[] AuditFilterDocumentTypeKeys { get; } = { CompoundIdPrefix };
    }

    /// <summary>
    /// Carries the deleted set itself so handlers can read its owner and variables.
    /// </summary>
    public class VariableSetDeletedDomainEvent : IDomainEvent
    {
        public VariableSetDeletedDomainEvent(VariableSet variableSet)
        {
            this.VariableSet = variableSet;
        }

        public VariableSet VariableSet { get; }
    }


    /// <summary>
    /// Maps to the same VariableSet table as the other subclasses and passes OwnerType Project to
    /// the base.
    /// </summary>
    [Table("VariableSet")]
    [CanBeVersionControlled("variables")]
    public class ProjectVariables : VariableSet, IHaveProject, IAuditable<ProjectVariables>, IDocument<VariableSetIdentifier>
    {
        /// <summary>
        /// Creates an empty instance, used when materializing from the database and when creating audit copies.
        /// </summary>
        protected ProjectVariables()
        {
        }

        [JsonConstructor]
        protected ProjectVariables(VariableCollection variables) : base(variables)
        {
        }

        /// <summary>
        /// A null projectId gives a null OwnerId, because only its Value is passed on.
        /// </summary>
        private ProjectVariables(SpaceId spaceId, ProjectId ownerId, VariableSetIdentifier id, VariableCollection variables = null)
            : base(spaceId, VariableSetOwnerType.Project, ownerId?.Value, id, variables)
        {
        }

        /// <summary>
        /// The database identifier is derived from the project id, so each project has one
        /// database-stored set.
        /// </summary>
        public static ProjectVariables CreateForDatabase(SpaceId spaceId, ProjectId projectId, VariableCollection variables = null)
        {
            return new ProjectVariables(spaceId, projectId, VariableSetDatabaseId.DeriveFromProjectId(projectId), variables);
        }

        /// <summary>
        /// The Git identifier pairs the project id with a Git ref, so one project can have a
        /// separate set per ref.
        /// </summary>
        public static ProjectVariables CreateForGit(SpaceId spaceId, ProjectId projectId, GitRef gitRef, VariableCollection variables = null)
        {
            return new ProjectVariables(spaceId, projectId, new VariableSetGitId(projectId, gitRef), variables);
        }

        [JsonIgnore]
        public ProjectId ProjectId => OwnerId.ToProjectId();

        /// <summary>
        /// Git ids yield a path from their own project and ref, database ids yield a path from
        /// ProjectId, and a null Id yields null. Any other identifier type throws.
        /// </summary>
        [JsonIgnore]
        public ProjectPath ProjectPath =>
            Id switch
            {
                VariableSetGitId gitId => (gitId.ProjectId, gitId.GitRef).ToProjectPath(),
                VariableSetDatabaseId _ => ProjectId.ToProjectPath(),
                null => null,
                _ => throw new InvalidOperationException($"Unrecognised VariableSetIdentifier of type {Id.GetType()}")
            };

        protected override VariableSet CreateSnapshotInstance(VariableSetIdentifier id)
        {
            // OwnerId is converted back to a ProjectId because the private constructor takes a
            // ProjectId and reads its Value again.
            return new ProjectVariables(SpaceId, OwnerId.ToProjectId(), id, Variables.ToVariableCollection());
        }

        /// <summary>
        /// Builds an empty instance and lets PrepareForAudit copy the fields, so the original is
        /// not changed.
        /// </summary>
        public ProjectVariables Audit()
        {
            var @new = new ProjectVariables();
            @new.PrepareForAudit(this);
            return @new;
        }
    }

    /// <summary>
    /// Shares the VariableSet table and passes OwnerType LibraryVariableSet; its public constructor
    /// derives the database id from ownerId.
    /// </summary>
    [Table("VariableSet")]
    public class LibraryVariables : VariableSet, IAuditable<LibraryVariables>
    {
        /// <summary>
        /// Creates an empty instance, used when materializing from the database and when creating audit copies.
        /// </summary>
        protected LibraryVariables()
        {
        }

        [JsonConstructor]
        protected LibraryVariables(VariableCollection variables) : base(variables)
        {
        }

        public LibraryVariables(SpaceId spaceId,
                                string ownerId,
                                VariableCollection variables = null)
            : this(VariableSetDatabaseId.DeriveFromOwnerId(ownerId), spaceId, ownerId, variables)
        {
        }

        private LibraryVariables(VariableSetIdentifier id, SpaceId spaceId, string ownerId, VariableCollection variables = null)
            : base(spaceId, VariableSetOwnerType.LibraryVariableSet, ownerId, id, variables)
        {
        }

        /// <summary>
        /// Passes the snapshot id straight to the private constructor, skipping the id derivation
        /// that the public constructor does.
        /// </summary>
        protected override VariableSet CreateSnapshotInstance(VariableSetIdentifier id)
        {
            return new LibraryVariables(id, SpaceId, OwnerId, Variables.ToVariableCollection());
        }

        public LibraryVariables Audit()
        {
            var @new = new LibraryVariables();
            @new.PrepareForAudit(this);
            return @new;
        }
    }

    /// <summary>
    /// Sets OwnerType ProcTemplateProject and is the only subclass that passes the template slug
    /// and version to the base.
    /// </summary>
    [Table("VariableSet")]
    public class ProcessTemplateVariables : VariableSet
    {
        /// <summary>
        /// Create a shallow ProcessTemplateVariables instance, for EF Core when materializing from the DB
        /// </summary>
        /// <remarks>
        /// Attempting to use an instance created with this constructor may have surprising results,
        /// (i.e. probably behave poorly).
        /// This constructor is not the way to create a valid ProcessTemplateVariables instance.
        /// </remarks>
        protected ProcessTemplateVariables()
        {
        }

        /// <summary>
        /// Derives the database id from ownerId, the same way LibraryVariables does.
        /// </summary>
        public ProcessTemplateVariables(SpaceId spaceId,
                                        string ownerId,
                                        string processTemplateSlug,
                                        string processTemplateVersion,
                                        VariableCollection variables = null)
            : this(VariableSetDatabaseId.DeriveFromOwnerId(ownerId), spaceId, ownerId, processTemplateSlug, processTemplateVersion, variables)
        {
        }

        private ProcessTemplateVariables(VariableSetIdentifier id, SpaceId spaceId, string ownerId, string processTemplateSlug, string processTemplateVersion, VariableCollection variables = null)
            : base(spaceId, VariableSetOwnerType.ProcTemplateProject, ownerId, id, variables, processTemplateSlug, processTemplateVersion)
        {
        }

        protected override VariableSet CreateSnapshotInstance(VariableSetIdentifier id)
        {
            // Carries slug and version into the copy along with owner, space and variables;
            // IsFrozen and Version are then set by Snapshot.
            return new ProcessTemplateVariables(
                id,
                SpaceId,
                OwnerId,
                ProcessTemplateSlug,
                ProcessTemplateVersion,
                Variables.ToVariableCollection());
        }
    }
}
