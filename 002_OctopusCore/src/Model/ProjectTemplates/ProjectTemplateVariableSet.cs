/*
 * Holds a project template's variables as one aggregate whose variables live inside a single JSON
 * column object instead of mapped columns. Outside code reads the variables through a read-only
 * view and changes them only through the replace and add methods, which edit `Json.Variables` in
 * place. The configuration class maps `Id` through a converter that writes database identifiers as
 * a prefixed slug string and parses them back. It maps the JSON column through an injected
 * converter and comparer.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using Octopus.Core.Model.Cloning;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Storage.User;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Model.ProjectTemplates;

[SkipAutomaticAuditing]
[CanBeVersionControlled("variables")]
[UniqueConstraint("ProjectTemplateVariableSet_ProjectTemplateSlug", "A project template variable set with this slug already exists.", nameof(ProjectTemplateSlug))]
[Table("ProjectTemplateVariableSet", Schema = "PlatformHub")]
public partial class ProjectTemplateVariableSet
    : Aggregate, IHaveProjectTemplateSlug, IId<ProjectTemplateVariableSetIdentifier>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// Joined to the slug with a hyphen to form the stored key. `ReadDatabase` strips this same
    /// prefix, so changing it stops existing rows from being read.
    /// </summary>
    public const string CompoundIdPrefix = "projecttemplatevariableset";

    [JsonIgnore]
    internal virtual JsonColumn Json { get; } = new();

    protected ProjectTemplateVariableSet() { }

    public ProjectTemplateVariableSet(
        ProjectTemplateSlug templateSlug,
        ProjectTemplateVariableSetIdentifier id,
        VariableCollection? variables = null,
        int version = 0)
    {
        Id = id;

        ProjectTemplateSlug = templateSlug;
        // A null argument yields an empty set. Otherwise the private setter converts the read-only
        // copy back into a `VariableCollection` stored in `Json`.
        Variables = variables?.AsReadOnly() ?? new ReadOnlyVariableCollection();
        Version = version;
    }

    public ProjectTemplateSlug ProjectTemplateSlug { get; private set; }

    /// <summary>
    /// With `DefaultValueHandling.Ignore`, a `Version` of 0 (the constructor default and what
    /// `ClearVersion` sets) is left out of Newtonsoft output.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int Version { get; private set; }

    /// <summary>
    /// Not a column of its own; its data is persisted through the `Json` column mapped in the
    /// configuration below.
    /// </summary>
    [NotMapped]
    [OclName("variable")]
    public ReadOnlyVariableCollection Variables
    {
        // Callers cannot edit through this property; changes go through `ReplaceAllVariables`,
        // `AddVariables` or `AddVariable`.
        get { return Json.Variables.AsReadOnly(); }
        private set { Json.Variables = value.ToVariableCollection(); }
    }

    public ProjectTemplateVariableSetIdentifier Id { get; protected internal set; }
    /// <summary>
    /// The same slug that `GetIdStringForOwner` turns into the stored key.
    /// </summary>
    public ProjectTemplateSlug OwnerId => ProjectTemplateSlug;

    public VariableSetOwnerType OwnerType => VariableSetOwnerType.ProjectTemplate;

    public void ReplaceAllVariables(VariableCollection collection)
    {
        // Clearing first means an empty argument leaves the set with no variables.
        Json.Variables.Clear();
        Json.Variables.AddRange(collection);
    }

    public void ReplaceAllVariables(ReadOnlyVariableCollection collection)
    {
        Json.Variables.Clear();
        Json.Variables.AddRange(collection);
    }

    public void AddVariables(IEnumerable<VariableDeclaration> variables)
    {
        // The sequence is enumerated once into a list before adding. Duplicates are not checked
        // here.
        var all = variables.ToList();
        Json.Variables.AddRange(all);
    }

    public void AddVariable(VariableDeclaration declaration)
    {
        // Appends without any check for an existing declaration of the same name.
        Json.Variables.Add(declaration);
    }

    public void ChangeProjectTemplateSlug(ProjectTemplateSlug projectTemplateSlug)
    {
        ProjectTemplateSlug = projectTemplateSlug;
    }

    public void IncrementVersion()
    {
        // Nothing in this class calls this; the version only changes when a caller asks.
        Version++;
    }

    public void ClearVersion()
    {
        Version = 0;
    }

    public static string GetIdStringForOwner(ProjectTemplateSlug slug)
    {
        // For a slug of "web" this returns "projecttemplatevariableset-web".
        return $"{CompoundIdPrefix}-{slug.Value}";
    }

    [GenerateIDeepCloneable]
    public partial class JsonColumn : IDeepCloneable<JsonColumn>
    {
        /// <summary>
        /// Starts empty, so a freshly built column never has a null collection to add to.
        /// </summary>
        public VariableCollection Variables { get; set; } = new VariableCollection();

        public JsonColumn()
        {
        }

        protected JsonColumn(JsonColumn source)
        {
            // Deep-cloning keeps the copy's variables separate from the source's; a null source
            // collection stays null.
            Variables = source.Variables?.DeepClone();
        }

        public virtual JsonColumn DeepClone()
        {
            return new JsonColumn(this);
        }
    }
}

partial class ProjectTemplateVariableSetEntityTypeConfiguration
    : IEntityTypeConfiguration<ProjectTemplateVariableSet>
{
    private readonly JsonValueConverter<ProjectTemplateVariableSet.JsonColumn> jsonConverter;
    private readonly JsonValueComparer<ProjectTemplateVariableSet.JsonColumn> jsonComparer;

    public ProjectTemplateVariableSetEntityTypeConfiguration(
        JsonValueConverter<ProjectTemplateVariableSet.JsonColumn> jsonConverter,
        JsonValueComparer<ProjectTemplateVariableSet.JsonColumn> jsonComparer)
    {
        this.jsonConverter = jsonConverter;
        this.jsonComparer = jsonComparer;
    }

    public void Configure(EntityTypeBuilder<ProjectTemplateVariableSet> builder)
    {
        // The key is `Id`, stored as the string produced by the converter below.
        builder.HasKey(v => v.Id);
        // Only database ids can be stored; the converter writes the prefixed slug.
        builder.Property(v => v.Id).HasConversion(new ProjectTemplateVariablesIdentifierValueConverter());
        // Json has no setter, so it is mapped by name onto its backing field.
        builder.Property(nameof(ProjectTemplateVariableSet.Json)).HasConversion(jsonConverter, jsonComparer);
        // `DataVersion` is a row version but is excluded from optimistic concurrency, so a stale
        // value does not make a save fail.
        builder.Property(v => v.DataVersion).IsRowVersion().IsConcurrencyToken(false);
    }

    class ProjectTemplateVariablesIdentifierValueConverter : ValueConverter<ProjectTemplateVariableSetIdentifier, string>
    {
        public ProjectTemplateVariablesIdentifierValueConverter()
            : base(v => WriteDatabase(v), v => ReadDatabase(v))
        {
        }

        static string WriteDatabase(ProjectTemplateVariableSetIdentifier identifier)
        {
            // Only database identifiers can be written; a Git identifier reaches the throw below.
            if(identifier is ProjectTemplateVariableSetDatabaseId databaseId)
                return ProjectTemplateVariableSet.GetIdStringForOwner(databaseId.ProjectTemplateSlug);

            throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.");
        }

        static ProjectTemplateVariableSetIdentifier ReadDatabase(string value)
        {
            const string prefix = ProjectTemplateVariableSet.CompoundIdPrefix + "-";
            // For "projecttemplatevariableset-my-app", cutting the prefix length gives slug
            // "my-app", hyphens kept. A value without the prefix throws.
            if (!value.StartsWith(prefix))
                throw new InvalidOperationException("Invalid ProjectTemplateVariableSet ID format: " + value);

            return new ProjectTemplateVariableSetDatabaseId(
                new ProjectTemplateSlug(value[prefix.Length..])
            );
        }
    }
}
