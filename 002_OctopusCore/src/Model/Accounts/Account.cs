/*
 * Base for accounts: it holds the id, name, slug, description and typed details, and each change
 * goes through a Change method that validates before it assigns. The constructor runs those same
 * Change methods, so a new account passes the same checks. Its account type comes from its first
 * details, and any later details must have that type. The account feeds its id, name, type and
 * detail values into a variable collection. It hands variable expansion to details that implement
 * IExpandVariableForAccountDetails, and other details yield nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Accounts;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Accounts;

public abstract class Account : Aggregate, IAmAnAccount, IDocument, IExpandVariables
{
    protected Account(AccountId id, string name, string slug, AccountDetails details)
    {
        Id = id.Value;
        ChangeName(name);
        ChangeSlug(slug);
        // Runs after ChangeName so that Name is set for the error message, although the type check
        // cannot fail here.
        ChangeAccountDetails(details);
    }

    public string Id { get; protected set; }

    public string Name { get; protected set; }

    public string? Description { get; protected set; }

    public string Slug { get; protected set; }

    public AccountDetails Details { get; protected set; }

    public AccountType AccountType { get; protected set; }

    [MemberNotNull(nameof(Slug))]
    public void ChangeSlug(string slug)
    {
        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    [MemberNotNull(nameof(Name))]
    public void ChangeName(string name)
    {
        Ensure.NameIsValid(name, nameof(Name));
        Ensure.IsNotNullOrWhitespace(name, nameof(Name));

        // The name is stored trimmed, so "  Prod  " becomes "Prod", while validation runs on the
        // untrimmed input.
        Name = name.Trim();
    }

    public void ChangeDescription(string? description)
    {
        // The comparison happens before trimming, so only an identical value returns early; null
        // stays null, and any other value is trimmed and held to the 10240 limit.
        if (description == Description)
            // Nothing to do
            return;
        Description = description?.TrimAndVerifyLengthLessThan(10240);
    }

    [MemberNotNull(nameof(Details))]
    [MemberNotNull(nameof(AccountType))]
    public void ChangeAccountDetails(AccountDetails accountDetails)
    {
        // During construction AccountType is still null, so the check is skipped and the first
        // details fix the type; later, details of any other type throw DomainException.
        if (!string.IsNullOrEmpty(AccountType?.Value) && AccountType != accountDetails.AccountType)
            throw new DomainException($"Account {Name} must be of type {AccountType}");

        Details = accountDetails;
        AccountType = accountDetails.AccountType;
    }

    public virtual void ContributeVariables(VariableCollection variables)
    {
        variables.Add(SpecialVariables.Account.Id, Id);
        variables.Add(SpecialVariables.Account.Name, Name);
        variables.Add(SpecialVariables.Account.AccountType, Details.AccountType.ToString());
        foreach (var variable in Details.ContributeVariables())
        {
            // Each call creates a fresh GUID id for every detail variable, so ids differ between
            // calls and only the name, value and type repeat.
            variables.Add(new VariableDeclaration(Guid.NewGuid().ToString(), variable.Name, variable.Value, variable.Type));
        }
    }

    /// <summary>
    /// ExpandsVariableType, CanExpand and GetVariableReferencePropertiesToExpand return false or an
    /// empty array unless Details implements IExpandVariableForAccountDetails.
    /// </summary>
    public bool ExpandsVariableType(VariableType variableType)
        => Details is IExpandVariableForAccountDetails expandVariable &&
           expandVariable.ExpandsVariableType == variableType;

    public bool CanExpand(string referencedEntityId)
        => Details is IExpandVariableForAccountDetails expandVariable &&
           expandVariable.CanExpand(Id, referencedEntityId);

    public IReadOnlyList<(string name, bool isSensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType)
        => Details is IExpandVariableForAccountDetails expandVariable
            ? expandVariable.GetVariableReferencePropertiesToExpand(variableType).ToArray()
            : Array.Empty<(string name, bool isSensitive)>();

    public IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variableDeclaration)
    {
        if (Details is not IExpandVariableForAccountDetails)
        {
            return Array.Empty<VariableDeclaration>();
        }

        var servicesVariable = new Variable(variableDeclaration.Name, variableDeclaration.Value, variableDeclaration.Type);

        // Details.ExpandVariable is called now, but the Select is deferred; each result keeps the
        // original declaration's scope and description, which the Variable built above does not
        // include.
        var result = Details.ExpandVariable(servicesVariable)
            .Select(v => new VariableDeclaration(v.Name, v.Value, v.Type, variableDeclaration.Scope, variableDeclaration.Description));

        return result;
    }
}
