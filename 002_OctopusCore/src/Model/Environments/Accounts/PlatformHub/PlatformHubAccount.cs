/*
 * Models an account stored in the PlatformHub.Account table. Name, Slug, AccountType and a row
 * version are kept as columns, while Description and the account Details are packed into one JSON
 * column object. Setting Details also copies its AccountType into the mapped column, so queries on
 * that column match the JSON. The class adds account values to variable collections and, when its
 * Details implement the account-expansion interface, expands variables that reference it.
 * ToAccount turns it into a regular Account placed in the system space.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Environments.Accounts.PlatformHub;

/// <summary>
/// Name and slug must each be unique across platform hub accounts. The constraint messages are what
/// a caller sees on a conflict.
/// </summary>
[Table("Account", Schema = "PlatformHub")]
[UniqueConstraint("PlatformHubAccountNameUnique", "This account name has already been used. Please choose a different name.", nameof(Name))]
[UniqueConstraint("PlatformHubAccountSlugUnique", "An account with this slug already exists. Please choose a different slug.", nameof(Slug))]
[CanBeInSystemPartition]
public class PlatformHubAccount : IDocument<string>, IAmAnAccount, ICanChangeSlug, IContributeVariables, IExpandVariables, IAmExcludedFromAuditFilterDocumentTypes
{
    public PlatformHubAccount(AccountId id, string name, string slug, string? description = null) : this()
    {
        Id = id.Value;
        Name = name;
        // Going through ChangeSlug applies slug validation at construction as well as on later
        // changes. A null description stays null, and any other description is trimmed.
        ChangeSlug(slug);
        Description = description?.Trim();
    }

    [JsonConstructor]
    protected PlatformHubAccount()
    {
        // Json must exist before Description or Details are read or set, because both forward to
        // it. This constructor is also the one used for JSON deserialization.
        Json = new JsonColumn();
    }

    protected JsonColumn Json { get; set; }

    public string Id { get; protected set; }
    public string Name { get; set; }

    [NotMapped]
    public string? Description
    {
        get => Json.Description;
        set => Json.Description = value;
    }

    public string Slug { get; protected set; }

    [NotMapped]
    public AccountDetails Details
    {
        get => Json.Details;
        set
        {
            Json.Details = value;
            // Keeps the AccountType column in step with the JSON details. Assigning Json.Details
            // directly would skip this.
            AccountType = value.AccountType;
        }
    }

    public AccountType AccountType { get; protected set; }
    [ExcludeFromAuditDiff]
    public byte[]? DataVersion { get; protected set; }

    [MemberNotNull(nameof(Slug))]
    public void ChangeSlug(string slug)
    {
        // An unchanged slug returns before validation. From the constructor Slug is still unset,
        // so a non-null slug is validated there.
        if (Slug == slug)
            return;
        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public virtual void ContributeVariables(VariableCollection variables)
    {
        variables.Add(SpecialVariables.Account.Id, Id);
        variables.Add(SpecialVariables.Account.Name, Name);
        // The type comes from Details rather than the AccountType column. The two match whenever
        // Details was assigned through its setter.
        variables.Add(SpecialVariables.Account.AccountType, Details.AccountType.ToString());

        foreach (var detailsVariable in Details.ContributeVariables())
        {
            // Each detail variable gets a fresh random Guid as its id, so the ids differ on every
            // call.
            variables.Add(new VariableDeclaration(Guid.NewGuid().ToString(), detailsVariable.Name, detailsVariable.Value, detailsVariable.Type));
        }
    }

    /// <summary>
    /// Only details implementing IExpandVariableForAccountDetails can expand. Other account types
    /// report false here, an empty list below and no variables from ExpandVariable.
    /// </summary>
    public bool ExpandsVariableType(VariableType variableType) =>
        Details is IExpandVariableForAccountDetails expandVariables && expandVariables.ExpandsVariableType == variableType;

    public bool CanExpand(string referencedEntityId) =>
        Details is IExpandVariableForAccountDetails expandVariable && expandVariable.CanExpand(Id, referencedEntityId);

    public IReadOnlyList<(string Name, bool Sensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType) => Details is IExpandVariableForAccountDetails expandVariable ? [..expandVariable.GetVariableReferencePropertiesToExpand(variableType)] : [];

    public IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration)
    {
        if (Details is not IExpandVariableForAccountDetails)
            return [];

        var variable = new Variable(variableDeclaration.Name, variableDeclaration.Value, variableDeclaration.Type);

        // Expanded values keep the original declaration's scope and description, so they apply
        // wherever the referencing variable applied.
        return Details.ExpandVariable(variable)
            .Select(v => new VariableDeclaration(v.Name, v.Value, v.Type, variableDeclaration.Scope, variableDeclaration.Description));
    }

    public Account ToAccount()
    {
        // The converted account is placed in the system space and carries the same id, name, slug,
        // description and details.
        return new Account("system".ToSpaceId(), Id.ToAccountId(), Name, Slug, Description)
        {
            Details = Details
        };
    }

    /// <summary>
    /// Stored as a single column through the converter and comparer set up in the platform hub
    /// account mapping.
    /// </summary>
    public class JsonColumn
    {
        public string? Description { get; set; }
        public AccountDetails? Details { get; set; }
    }
}
