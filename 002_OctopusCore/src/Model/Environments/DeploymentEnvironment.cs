/*
 * Looks up environments in a document store by id, slug or name, and defines the abstract
 * aggregate that every environment kind inherits. The base class owns the shared state: id,
 * trimmed and validated name, slug, description, sort order and tag links. Its Change methods are
 * the only way to alter that state after construction, and the constructor routes slug and
 * description through the same methods. Subclasses supply the type discriminator, description,
 * flags and extension settings. The environment also adds its identity to a deployment's variable
 * collection.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.EnvironmentTags;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Environments.Events;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Validation;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Environments;

public static class DeploymentEnvironmentDocumentStoreExtensionMethods
{
    /// <summary>
    /// Never throws for unmatched references; they are simply absent from the list, which is
    /// ordered by Id.
    /// </summary>
    public static async Task<IReadOnlyList<DeploymentEnvironmentBase>> TryGetMany(
        this IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> documentStore,
        IReadOnlyCollection<DeploymentEnvironmentIdOrSlug> idOrSlugs,
        CancellationToken cancellationToken)
    {
        // Each reference is tried both as an id and as a slug, so one query matches whichever form
        // the caller gave.
        var asIds = idOrSlugs.Select(i => i.AsId()).ToList();
        var asSlugs = idOrSlugs.Select(i => i.AsSlug()).ToList();

        return await documentStore.Query()
            .Where(x => asIds.Contains(x.Id) || asSlugs.Contains(x.Slug))
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Finds the environments whose id or name is among the given references; references that match
    /// nothing are left out of the result.
    /// </summary>
    public static async Task<IReadOnlyCollection<DeploymentEnvironmentBase>> FindAsync(
        this IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> documentStore,
        IReadOnlyCollection<DeploymentEnvironmentIdOrName> idsOrNames,
        CancellationToken cancellationToken)
    {
        // Each raw value is compared against both Id and Name. A value equal to one environment's
        // id and another's name returns both environments.
        var values = idsOrNames.Select(i => i.Value).ToList();

        return await documentStore.Query()
            .Where(x => values.Contains(x.Id) || values.Contains(x.Name))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gets an environment by ID or Slug
    /// </summary>
    public static async Task<DeploymentEnvironmentBase> Get(this IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> documentStore,
        DeploymentEnvironmentIdOrSlug idOrSlug,
        CancellationToken cancellationToken)
    {
        var asId = idOrSlug.AsId();
        var asSlug = idOrSlug.AsSlug();

        // SingleOrDefaultAsync fails if the id and slug forms match two different environments,
        // rather than picking one.
        var environment = await documentStore.Query()
            .Where(x => x.Id == asId || x.Slug == asSlug)
            .SingleOrDefaultAsync(cancellationToken);

        // A reference that matches nothing becomes an EntityNotFoundException naming the entity
        // type and the reference as given.
        return environment
               ?? throw new EntityNotFoundException()
                   .WithEntityType<DeploymentEnvironmentBase>()
                   .WithEntityId(idOrSlug);
    }
}

/// <summary>
/// Names and slugs must each be unique within a space, not across all spaces.
/// </summary>
[UniqueConstraint(
    "DeploymentEnvironmentNameUniquePerSpace",
    "An environment with this name already exists in this space. Please choose a different name.",
    new []
    {
        nameof(Name),
        nameof(SpaceId)
    })]
[UniqueConstraint(
    "DeploymentEnvironmentSlugUnique",
    "An environment with this slug already exists in this space. Please choose a different slug.",
    new []
    {
        nameof(SpaceId),
        nameof(Slug)
    })]
[Table("DeploymentEnvironment")]
public abstract class DeploymentEnvironmentBase : Aggregate, IDocument, ICanChangeSlug, IContributeVariables, ICanBeFullTableCached<string>, ICanChangeSpace, IMayHaveSpace, ITagSetProvider
{
    // Used by deserialization and chained by the main constructor, so SortOrder always starts at
    // zero.
    [JsonConstructor]
    protected DeploymentEnvironmentBase()
    {
        SortOrder = 0;
    }

    protected DeploymentEnvironmentBase(
        SpaceId spaceId,
        DeploymentEnvironmentId id,
        string name,
        string slug,
        string description) : this()
    {
        SpaceId = spaceId;
        Id = id.Value;

        // The name is trimmed before it is checked and stored, so "  Dev " becomes "Dev".
        var nameCheck = name.Trim();
        ValidateName(nameCheck);
        Name = nameCheck;

        // Slug and description go through the same methods used for later edits, so the same
        // validation applies at creation and on change.
        ChangeSlug(slug);
        ChangeDescription(description);
    }

    public abstract DeploymentEnvironmentType Type { get; protected set; }

    [NotMapped]
    public abstract string Description { get; protected set; }

    [NotMapped]
    public abstract bool UseGuidedFailure { get; protected set; }

    [NotMapped]
    public abstract bool AllowDynamicInfrastructure { get; protected set; }

    public string Id { get; protected set; }

    public string Name { get; protected set; }

    public int SortOrder { get; protected set; }

    // Tags are left out of audit records and are exported under "Tags" through a dedicated
    // converter.
    [AuditableProperty(Ignore = true)]
    [ExportableProperty(ConverterType = typeof(EnvironmentTagsExportConverter), ExportPropertyName = "Tags")]
    public IReadOnlySet<EnvironmentTag> Tags { get; protected set; } = new HashSet<EnvironmentTag>();

    [NotMapped]
    public abstract IReadOnlyList<ExtensionSettingsValues> ExtensionSettings { get; protected set; }

    public string Slug { get; protected set; }

    public SpaceId SpaceId { get; protected set; }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    // The comparison uses the trimmed value. Renaming "Dev" to "Dev " does nothing and raises no
    // event; only a real change is validated, stored and announced with
    // EnvironmentNameChangedDomainEvent.
    public void ChangeName(string name)
    {
        var nameCheck = name.Trim();

        if (Name == nameCheck)
            return;

        ValidateName(nameCheck);
        Name = nameCheck;
        DomainEvents.Raise(new EnvironmentNameChangedDomainEvent(Id.ToDeploymentEnvironmentId()));
    }

    // The name must be a valid path segment and at most 50 characters after trimming.
    static void ValidateName(string name)
    {
        Ensure.IsAValidPathSegment(name, "Name");
        Ensure.LengthIsNotGreaterThan(name, 50, "Name");
    }

    // MemberNotNull lets the compiler treat Description as set once this returns, which is what
    // allows the constructor to rely on it.
    [MemberNotNull(nameof(Description))]
    public void ChangeDescription(string description)
    {
        var descriptionCheck = description.TrimAndVerifyLengthLessThan(10240);
        // A null result from the trim-and-length check is stored as an empty string; the length
        // limit is 10240.
        Description = descriptionCheck ?? string.Empty;
    }

    public void ChangeSlug(string slug)
    {
        // An unchanged slug returns early, so it is not revalidated.
        if (Slug == slug)
            return;

        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public void ChangeSortOrder(int sortOrder)
    {
        // Zero is allowed and negatives are rejected, so orders start at zero.
        if (sortOrder < 0)
            throw new DomainException(
                "The sort order for an environment must be zero-indexed.");

        SortOrder = sortOrder;
    }

    public void ChangeExtensionSettings(IReadOnlyCollection<ExtensionSettingsValues> extensionSettings)
    {
        // The given collection is copied into a new list, so later changes to the caller's
        // collection do not show here.
        ExtensionSettings = new List<ExtensionSettingsValues>(extensionSettings);
    }

    /// <summary>
    /// Checks if moniker matches an id
    /// </summary>
    /// <returns>indication if matched</returns>
    public bool IsMatch(DeploymentEnvironmentId id)
    {
        // A null id yields false instead of throwing, and the comparison with Id is ordinal.
        if (id is null)
            return false;

        if (id.Value == Id)
            return true;

        return false;
    }

    /// <summary>
    /// Checks if moniker value matches an id or name
    /// </summary>
    /// <returns>indication if matched</returns>
    public bool IsMatch(DeploymentEnvironmentIdOrName idOrName)
    {
        if (idOrName is null)
            return false;

        // The value is checked against Id first and then against Name, using EqualsIgnoreCase for
        // both.
        if (idOrName.Value.EqualsIgnoreCase(Id))
            return true;

        if (idOrName.Value.EqualsIgnoreCase(Name))
            return true;

        return false;
    }

    public void ContributeVariables(VariableCollection variables)
    {
        variables.Add(SpecialVariables.Environment.Id, Id);
        variables.Add(SpecialVariables.Environment.Name, Name);
        variables.Add(SpecialVariables.Environment.Slug, Slug);
        // The invariant culture keeps the number's text the same whatever the server's locale is.
        variables.Add(SpecialVariables.Environment.SortOrder, SortOrder.ToString(CultureInfo.InvariantCulture));

        // Only ephemeral environments carry a parent id, so only they add that variable.
        if (this is EphemeralDeploymentEnvironment ephemeral)
        {
            variables.Add(SpecialVariables.Environment.ParentEnvironmentId, ephemeral.ParentEnvironmentId);
        }
    }

    public void ChangeTags(EnvironmentTag[] newTags)
    {
        // Replaces the whole set. Because EnvironmentTag is a record compared by value, duplicate
        // pairs in the array collapse into one entry.
        Tags = new HashSet<EnvironmentTag>(newTags);
    }

    public IEnumerable<string> GetTagIds() => Tags.Select(t => t.TagId);

    public string OwnerEntityName => "Environment";
}
