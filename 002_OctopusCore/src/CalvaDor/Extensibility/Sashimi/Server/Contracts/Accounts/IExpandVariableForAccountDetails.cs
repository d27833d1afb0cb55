using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// Account details that a variable of one type can refer to, and that expand such a variable into
/// the variables for their parts.
/// </summary>
public interface IExpandVariableForAccountDetails
{
    VariableType ExpandsVariableType { get; }

    /// <summary>
    /// Whether the account with <paramref name="id"/> is the one the variable refers to.
    /// </summary>
    bool CanExpand(string id, string referencedEntityId);

    /// <summary>
    /// The paths of the parts a variable of this type expands into, and whether each is sensitive.
    /// </summary>
    IEnumerable<(string Path, bool Sensitive)> GetVariableReferencePropertiesToExpand(VariableType variableType);
}
