using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

/// <summary>
/// What an account of one kind holds. The stored JSON names the kind by <see cref="AccountType"/>.
/// </summary>
public abstract class AccountDetails
{
    public abstract AccountType AccountType { get; }

    /// <summary>
    /// The variables a deployment that uses the account gets.
    /// </summary>
    public abstract IEnumerable<Variable> ContributeVariables();

    /// <summary>
    /// The variables that a variable referring to the account stands for. Kinds of account that
    /// cannot be referred to by a variable expand to nothing.
    /// </summary>
    public virtual IEnumerable<Variable> ExpandVariable(Variable variable)
    {
        yield break;
    }

    public abstract Credentials GetCredential();

    /// <summary>
    /// Links of the account's resource beyond the common ones, as (link name, route template under
    /// the accounts routes). Kinds of account with no links of their own add none.
    /// </summary>
    public virtual IEnumerable<(string Link, string RouteTemplate)> ContributeResourceLinks()
    {
        yield break;
    }
}
