/*
 * Holds the shared state and rules of a worker pool: ID, name, slug, description, default flag,
 * sort order and space. Construction routes name and slug through ChangeName and ChangeSlug, so
 * both pass validation. The class attributes declare name and slug unique within a space. Derived
 * pools set WorkerPoolType, and the entity configuration uses it as the discriminator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.WorkerPools;

[UniqueConstraint("WorkerPoolNameUniquePerSpace", "A worker pool with this name already exists. Please choose a different name.", nameof(Name), nameof(SpaceId))]
[UniqueConstraint("WorkerPoolSlugUnique", "A worker pool with this slug already exists. Please choose a different slug.", nameof(SpaceId), nameof(Slug))]
[Table("WorkerPool")]
public abstract class WorkerPool : Aggregate,
    IDocument,
    ICanChangeSlug,
    ICanChangeSpace,
    IHaveSlug,
    ICanBeFullTableCached,
    IContributeVariables
{
    /// <summary>
    /// Upper limit on name length, checked in ValidateName.
    /// </summary>
    const int MaxAllowedForName = 50;

    [Newtonsoft.Json.JsonConstructor]
    protected WorkerPool()
    {
    }

    protected WorkerPool(string id, SpaceId spaceId, string name, string slug) :
        this(id, spaceId, name, slug, null)
    {
    }

    /// <summary>
    /// Name is validated before it is trimmed. A null or empty slug is skipped by ChangeSlug and
    /// leaves Slug unset. The description is stored as given, without the trimming that
    /// ChangeDescription applies.
    /// </summary>
    protected WorkerPool(string id, SpaceId spaceId, string name, string slug, string description, bool isDefault = false, int sortOrder = 0) : this()
    {
        Id = id;
        SpaceId = spaceId;
        ChangeName(name);
        ChangeSlug(slug);
        Description = description;
        IsDefault = isDefault;
        SortOrder = sortOrder;
    }

    public string Id { get; private set; }

    public string Name { get; private set; }

    public string? Description { get; private set; }

    public string Slug { get; private set; }

    public bool IsDefault { get; private set; }

    public int SortOrder { get; private set; }

    public SpaceId SpaceId { get; private set; }

    [Newtonsoft.Json.JsonIgnore]
    public virtual bool CanAddWorkers => true;
    public WorkerPoolType WorkerPoolType { get; protected set; }

    public void ChangeSpaceId(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// An empty slug, or the same slug as now, returns without validating. Any other value must
    /// pass Ensure.SlugIsValid before it is stored.
    /// </summary>
    public void ChangeSlug(string slug)
    {
        if (string.IsNullOrEmpty(slug))
        {
            return;
        }

        if (Slug == slug)
        {
            return;
        }

        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public void ChangeDescription(string? description)
    {
        Description = description?.Trim();
    }

    public void ChangeIsDefault(bool isDefault)
    {
        IsDefault = isDefault;
    }

    public void ChangeSortOrder(int sortOrder)
    {
        SortOrder = sortOrder;
    }

    /// <summary>
    /// All three IsMatch overloads compare case-insensitively and throw on a null argument.
    /// </summary>
    public bool IsMatch(WorkerPoolId workerPoolId)
    {
        if (workerPoolId == null) throw new ArgumentNullException(nameof(workerPoolId));
        return workerPoolId.Value.EqualsIgnoreCase(Id);
    }

    public bool IsMatch(WorkerPoolName workerPoolName)
    {
        if (workerPoolName == null) throw new ArgumentNullException(nameof(workerPoolName));
        return workerPoolName.Value.EqualsIgnoreCase(Name);
    }

    /// <summary>
    /// True if the value equals either the ID or the name. For example, "Default Pool" matches a
    /// pool named "default pool".
    /// </summary>
    public bool IsMatch(WorkerPoolIdOrName poolIdOrName)
    {
        if (poolIdOrName == null) throw new ArgumentNullException(nameof(poolIdOrName));
        if (poolIdOrName.Value.EqualsIgnoreCase(Id)) return true;
        if (poolIdOrName.Value.EqualsIgnoreCase(Name)) return true;
        return false;
    }

    /// <summary>
    /// Derived pools call this first and then add their own variables.
    /// </summary>
    public virtual void ContributeVariables(VariableCollection variables)
    {
        if (variables == null) throw new ArgumentNullException(nameof(variables));
        variables.Add(SpecialVariables.WorkerPool.Id, Id);
        variables.Add(SpecialVariables.WorkerPool.Name, Name);
    }

    /// <summary>
    /// Validation sees the untrimmed text, so surrounding spaces count toward the 50-character
    /// limit, and the trimmed result is stored.
    /// </summary>
    public void ChangeName(string name)
    {
        ValidateName(name);
        Name = name.Trim();
    }

    /// <summary>
    /// Rejects a blank name, the reserved word "all" in any casing, a name that fails path-segment
    /// validation, and a name longer than 50 characters. Each case throws a DomainException.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("name must not be null or empty.");

        if (name.Equals("all", StringComparison.OrdinalIgnoreCase)) throw new DomainException("Invalid name.");

        if (!PathSegmentValidator.IsValid(name)) throw new DomainException("Name contains invalid characters.");

        if (name.Length > MaxAllowedForName)
            throw new DomainException($"Name is too long. Maximum length is {MaxAllowedForName} characters.");
    }

    /// <summary>
    /// Yields one failure with an empty property name for the default pool, and nothing otherwise,
    /// so callers can add the result to other validation results.
    /// </summary>
    public IEnumerable<ValidationFailure> DefaultWorkerPoolCannotBeDeleted()
    {
        if (IsDefault) yield return new ValidationFailure(string.Empty, "The default worker pool cannot be deleted");
    }
}
