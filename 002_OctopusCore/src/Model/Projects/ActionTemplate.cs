/*
 * Models a reusable step template that belongs to a space. Name, Version, ActionType,
 * CommunityActionTemplateId and SpaceId are plain columns. Description, logo, properties,
 * packages, git dependencies, parameters and step package data live in one nested JsonData object,
 * which EF Core stores in a single column through the converter and comparer set up in
 * ActionTemplateEntityTypeConfiguration. Each [NotMapped] property reads and writes straight
 * through Json, and callers change state only through the Change*, logo and version methods.
 * DeepClone makes independent copies, Export and Import round-trip through ActionTemplateExport,
 * and TakeSnapshot passes the current state to an ActionTemplateVersion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Resources;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Serialization.ExportModel.RuntimeConversion;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Octopus.Core.Model.Projects;

// The pair (Name, SpaceId) must be unique, so two templates may share a name only if they sit in
// different spaces.
[UniqueConstraint("ActionTemplateUniqueNamePerSpace",
    "An action template with this name already exists. Please choose a different name.",
    "Name", "SpaceId")]
[GenerateIExportable]
#nullable disable
public partial class ActionTemplate : Aggregate, IActionTemplate, IHaveLogo, IDeepCloneable<ActionTemplate>, IExportable<ActionTemplate, ActionTemplateExport>
{
    /// <summary>
    /// The configuration maps the protected Json property through this name, so renaming the
    /// property means changing this constant too.
    /// </summary>
    public const string JsonColumnName = "Json";

    /// <summary>
    /// Backing store for every [NotMapped] property below. It starts as a fresh JsonData whose
    /// collections are already empty, so getters such as Properties and Packages return empty
    /// collections on a new template rather than null.
    /// </summary>
    protected JsonData Json { get; private set; } = new();

    /// <summary>
    /// Copy constructor behind DeepClone: scalars are copied and each collection is deep cloned, so
    /// editing the clone's packages or parameters never reaches the source. Inputs is optional, so
    /// it is cloned only when present.
    /// </summary>
    ActionTemplate(ActionTemplate source) : base(source)
    {
        Id = source.Id;
        Name = source.Name;
        Description = source.Description;
        Version = source.Version;
        ActionType = source.ActionType;
        CommunityActionTemplateId = source.CommunityActionTemplateId;
        SpaceId = source.SpaceId;
        ImmutableId = source.ImmutableId;
        LogoAttachmentKey = source.LogoAttachmentKey;
        LogoAttachmentMimeType = source.LogoAttachmentMimeType;

        Properties = source.Properties.DeepClone();
        Packages = source.Packages.DeepClone();
        GitDependencies = source.GitDependencies.DeepClone();
        Parameters = source.Parameters.Select(x => x.DeepClone()).ToList();
        StepPackageVersion = source.StepPackageVersion;
        Inputs = source.Inputs?.DeepClone();
    }

    /// <summary>
    /// Takes the mapped column values and the whole Json blob directly, so rebuilding a stored row
    /// skips the name validation and does not mint a new ImmutableId.
    /// </summary>
    ActionTemplate(IEntityType _, string id, string name, int version, string actionType, JsonData json,
        string communityActionTemplateId, SpaceId spaceId)
    {
        Id = id;
        Name = name;
        Version = version;
        ActionType = actionType;
        Json = json;
        CommunityActionTemplateId = communityActionTemplateId;
        SpaceId = spaceId;
    }

    /// <summary>
    /// New version of the step
    /// </summary>
    public ActionTemplate(SpaceId spaceId, ActionTemplateId id, string name, string actionType)
    {
        Id = id.Value;
        SpaceId = spaceId;
        // The name is validated before it is stored. Version is left at 0, and ResetImmutableId
        // gives the new template its own Guid.
        ChangeName(name);
        ActionType = actionType;
        ResetImmutableId();
    }

    /// <summary>
    /// The ActionTemplateId of the latest version only
    /// </summary>
    public string Id { get; private set; }

    public string Name { get; private set; }

    /// <summary>
    /// Description has no column of its own; it is held inside the Json blob like every other
    /// [NotMapped] property here.
    /// </summary>
    [NotMapped]
    public string Description
    {
        get { return Json.Description; }
        private set { Json.Description = value; }
    }

    public int Version { get; private set; }

    public string ActionType { get; private set; }

    public string CommunityActionTemplateId { get; private set; }

    public SpaceId SpaceId { get; private set; }

    /// <summary>
    /// Kept in Json and replaced by ResetImmutableId on creation and on either IncrementVersion
    /// call, but not by OverrideVersion or LinkTo.
    /// </summary>
    [NotMapped]
    public Guid ImmutableId
    {
        get { return Json.ImmutableId; }
        private set { Json.ImmutableId = value; }
    }

    /// <summary>
    /// With Populate, a stored JSON document that has no member for this value gets the default, so
    /// older blobs still load.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [NotMapped]
    public LogoAttachmentKey LogoAttachmentKey
    {
        get { return Json.LogoAttachmentKey; }
        private set { Json.LogoAttachmentKey = value; }
    }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [NotMapped]
    public LogoAttachmentMimeType LogoAttachmentMimeType
    {
        get { return Json.LogoAttachmentMimeType; }
        private set { Json.LogoAttachmentMimeType = value; }
    }
    
    /// <summary>
    /// Yields no reference when there is no logo and exactly one, for the logo key, when there is.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public IEnumerable<AttachmentReference> AttachmentReferences
    {
        get
        {
            if (LogoAttachmentKey != null)
                yield return new AttachmentReference
                    { Key = LogoAttachmentKey.Value };         
        }
    }

    /// <summary>
    /// Replace makes Newtonsoft build a new dictionary from the JSON instead of adding entries into
    /// the empty one JsonData already created.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [NotMapped]
    [ExportableProperty(ConverterType = typeof(PropertiesDictionaryPropertyConverter))]
    public PropertiesDictionary Properties
    {
        get { return Json.Properties; }
        private set { Json.Properties = value; }
    }

    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [NotMapped]
    [ExportableProperty(ConverterType = typeof(PackageReferenceCollectionPropertyConverter))]
    public PackageReferenceCollection Packages
    {
        get { return Json.Packages; }
        private set { Json.Packages = value; }
    }

    /// <summary>
    /// Git dependencies associated with this action template. Git dependencies are used to link the action template to a specific git repository and ref, possibly with steps to checkout the repository.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [NotMapped]
    [ExportableProperty(ConverterType = typeof(GitDependencyCollectionPropertyConverter))]
    public ReadOnlyGitDependencyCollection GitDependencies
    {
        // The getter wraps the stored collection as read-only, and the setter copies the incoming
        // read-only view into a new mutable GitDependencyCollection inside Json.
        get => Json.GitDependencies.AsReadOnly();
        private set => Json.GitDependencies = new GitDependencyCollection(value);
    }

    /// <summary>
    /// The setter runs ToList, so the stored list is a new instance and not the sequence the caller
    /// passed.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    [NotMapped]
    [ExportableProperty(ConverterType = typeof(TemplatesPropertyConverter))]
    public IReadOnlyList<ActionTemplateParameter> Parameters
    {
        get { return Json.Parameters; }
        private set { Json.Parameters = value.ToList(); }
    }

    /// <summary>
    /// Alias: the step package id is the same string as ActionType.
    /// </summary>
    [JsonIgnore]
    [NotMapped]
    public string StepPackageId => ActionType;

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [NotMapped]
    public string? StepPackageVersion
    {
        get => Json.StepPackageVersion;
        private set => Json.StepPackageVersion = value;
    }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    [NotMapped]
    [ExportableProperty(ConverterType = typeof(StepPackageInputsPropertyConverter))]
    public StepPackageInputs? Inputs
    {
        get => Json.Inputs;
        private set => Json.Inputs = value;
    }

    /// <summary>
    /// Ensure.NameIsValid runs before the assignment, so an invalid name leaves the previous Name
    /// in place.
    /// </summary>
    [MemberNotNull(nameof(Name))]
    public void ChangeName(string name)
    {
        Ensure.NameIsValid(name, nameof(Name));
        Name = name;
    }

    /// <summary>
    /// Builds a new collection and copies the entries in, so the template never keeps the caller's
    /// collection object itself.
    /// </summary>
    public void ChangePackages(PackageReferenceCollection newPackages)
    {
        Packages = new PackageReferenceCollection();
        Packages.AddRange(newPackages);
    }

    /// <summary>
    /// Wraps the input in a read-only view; the GitDependencies setter then copies it back into a
    /// new mutable collection.
    /// </summary>
    public void ChangeGitDependencies(GitDependencyCollection newGitDependencies) =>
        GitDependencies = new ReadOnlyGitDependencyCollection(newGitDependencies);

    public void ChangeParameters(IEnumerable<ActionTemplateParameter> newParameters)
    {
        Parameters = new List<ActionTemplateParameter>(newParameters);
    }

    /// <summary>
    /// Same replace-then-fill pattern as ChangePackages: a new PropertiesDictionary receives the
    /// given pairs.
    /// </summary>
    public void ChangeProperties(IEnumerable<KeyValuePair<string, PropertyValue>> newProperties)
    {
        Properties = new PropertiesDictionary();
        Properties.AddRange(newProperties);
    }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Clears the key and the mime type together, so AttachmentReferences becomes empty.
    /// </summary>
    public void RemoveLogo()
    {
        LogoAttachmentKey = null;
        LogoAttachmentMimeType = null;
    }

    /// <summary>
    /// The mime type may be null, but the key is declared non-null once this returns.
    /// </summary>
    [MemberNotNull(nameof(LogoAttachmentKey))]
    public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType? mimeType)
    {
        LogoAttachmentKey = key;
        LogoAttachmentMimeType = mimeType;
    }

    /// <summary>
    /// Both null and empty count as not linked to a community template.
    /// </summary>
    public bool IsBasedOnCommunityTemplate()
        => !CommunityActionTemplateId.IsNullOrEmpty();

    /// <summary>
    /// Takes the community template's Id and Version as they are; ImmutableId is left unchanged.
    /// </summary>
    public void LinkTo(CommunityActionTemplate communityActionTemplate)
    {
        CommunityActionTemplateId = communityActionTemplate.Id;
        Version = communityActionTemplate.Version;
    }

    /// <summary>
    /// The snapshot is built from this template's current state under the given id.
    /// </summary>
    public ActionTemplateVersion TakeSnapshot(ActionTemplateId id)
        => new(this, id);

    protected void ResetImmutableId()
    {
        ImmutableId = Guid.NewGuid();
    }

    /// <summary>
    /// Sets the number without issuing a new ImmutableId, unlike both IncrementVersion overloads.
    /// </summary>
    public void OverrideVersion(int version)
    {
        Version = version;
    }

    /// <summary>
    /// Accepts any number, including one lower than the current version, and still issues a new
    /// ImmutableId.
    /// </summary>
    public void IncrementVersion(int explicitVersion)
    {
        Version = explicitVersion;
        ResetImmutableId();
    }

    /// <summary>
    /// Example: Version 3 becomes 4 and ImmutableId gets a new Guid.
    /// </summary>
    public void IncrementVersion()
    {
        Version++;
        ResetImmutableId();
    }

    /// <summary>
    /// The 10240-character limit is checked before trimming, so surrounding whitespace counts
    /// toward it. Example: "  Deploy app  " is stored as "Deploy app", and null is stored as null
    /// without a check.
    /// </summary>
    public void ChangeDescription(string? description)
    {
        if (description != null)
            Ensure.LengthIsNotGreaterThan(description, 1024 * 10, nameof(Description));
        Description = description?.Trim();
    }

    /// <summary>
    /// Version and inputs are set together; RemoveStepPackageInfo clears both the same way.
    /// </summary>
    public void ChangeStepPackageInfo(string stepPackageVersion, StepPackageInputs inputs)
    {
        StepPackageVersion = stepPackageVersion;
        Inputs = inputs;
    }

    public void RemoveStepPackageInfo()
    {
        StepPackageVersion = null;
        Inputs = null;
    }

    [MemberNotNull(nameof(ActionType))]
    public void ChangeActionType(string actionType)
    {
        ActionType = actionType;
    }

    public void ChangeCommunityActionTemplateId(string? communityActionTemplateId)
    {
        CommunityActionTemplateId = communityActionTemplateId;
    }
    
    /// <summary>
    /// The explicit interface member below returns this same deep copy, typed as IActionTemplate.
    /// </summary>
    public ActionTemplate DeepClone() => new(this);
    IActionTemplate IDeepCloneable<IActionTemplate>.DeepClone() => DeepClone();
    
    [GenerateIDeepCloneable]
    public partial class JsonData : IDeepCloneable<JsonData>
    {
        /// <summary>
        /// Newtonsoft can use this constructor when it reads the Json column; the property
        /// initializers below then give empty collections before the JSON members are applied.
        /// </summary>
        public JsonData()
        {
        }

        /// <summary>
        /// Each collection is guarded with ?., so a JsonData whose collection members were
        /// deserialized as null copies those members as null instead of throwing.
        /// </summary>
        protected JsonData(JsonData source)
        {
            Description = source.Description;
            ImmutableId = source.ImmutableId;
            LogoAttachmentKey = source.LogoAttachmentKey;
            LogoAttachmentMimeType = source.LogoAttachmentMimeType;
            Properties = source.Properties?.DeepClone();
            Packages = source.Packages?.DeepClone();
            GitDependencies = source.GitDependencies?.DeepClone();
            Parameters = source.Parameters?.Select(x => x.DeepClone()).ToList();
            StepPackageVersion = source.StepPackageVersion;
            Inputs = source.Inputs?.DeepClone();
        }
        
        public string Description { get; set; }

        public Guid ImmutableId { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public LogoAttachmentKey LogoAttachmentKey { get; set; }

        
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public LogoAttachmentMimeType LogoAttachmentMimeType { get; set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public PropertiesDictionary Properties { get; set; } = new ();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public PackageReferenceCollection Packages { get; set; } = new ();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public GitDependencyCollection GitDependencies { get; set; } = new();

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ActionTemplateParameter> Parameters { get; set; } = new();

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string? StepPackageVersion { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public StepPackageInputs? Inputs { get; set; }

        /// <summary>
        /// Virtual, so a derived JsonData can return its own type from DeepClone.
        /// </summary>
        public virtual JsonData DeepClone() => new(this);
    }

    /// <summary>
    /// Rebuilds a template from its export form. The converters turn plain dictionaries, lists and
    /// the Inputs JObject back into the rich collection types. LastModified is restored, but
    /// DataVersion is not copied.
    /// </summary>
    private ActionTemplate(ActionTemplateExport input)
    {
        Id = input.Id;
        Name = input.Name;
        Description = input.Description;
        Version = input.Version;
        ActionType = input.ActionType;
        CommunityActionTemplateId = input.CommunityActionTemplateId;
        SpaceId = input.SpaceId;
        ImmutableId = input.ImmutableId;
        LogoAttachmentKey = input.LogoAttachmentKey;
        LogoAttachmentMimeType = input.LogoAttachmentMimeType;
        Properties = PropertiesDictionaryPropertyConverter.Import(input.Properties);
        Packages = PackageReferenceCollectionPropertyConverter.Import(input.Packages);
        GitDependencies = GitDependencyCollectionPropertyConverter.Import(input.GitDependencies);
        Parameters = TemplatesPropertyConverter.Import(input.Parameters);
        StepPackageVersion = input.StepPackageVersion;
        Inputs = StepPackageInputsPropertyConverter.Import(input.Inputs);
        LastModified = input.LastModified;
    }

    public static ActionTemplate Import(ActionTemplateExport other) => new(other);

    public ActionTemplateExport Export() => new(this);
}

public class ActionTemplateEntityTypeConfiguration : IEntityTypeConfiguration<ActionTemplate>
{
    /// <summary>
    /// Injected so that the Json column is serialized and compared with these shared instances.
    /// </summary>
    readonly JsonValueConverter<ActionTemplate.JsonData> jsonValueConverter;
    readonly JsonValueComparer<ActionTemplate.JsonData> jsonValueComparer;

    public ActionTemplateEntityTypeConfiguration(JsonValueConverter<ActionTemplate.JsonData> jsonValueConverter,
        JsonValueComparer<ActionTemplate.JsonData> jsonValueComparer)
    {
        this.jsonValueConverter = jsonValueConverter;
        this.jsonValueComparer = jsonValueComparer;
    }

    /// <summary>
    /// ActionType is capped at 50 characters. The comparer lets EF Core change tracking notice
    /// edits made inside the JSON object, not only replacement of the whole object.
    /// </summary>
    public void Configure(EntityTypeBuilder<ActionTemplate> builder)
    {
        builder.Property(x => x.ActionType).HasMaxLength(50);
        builder.Property(ActionTemplate.JsonColumnName).HasConversion(
            jsonValueConverter,
            jsonValueComparer);
        // DataVersion is a database row version and is used for optimistic concurrency
        // checks for this entity.
        builder.Property(x => x.DataVersion).IsRowVersion();
    }
}
#nullable restore
