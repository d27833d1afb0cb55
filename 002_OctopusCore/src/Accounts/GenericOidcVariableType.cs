using Octopus.Variables;

namespace Octopus.Core.Accounts;

/// <summary>
/// The variable type of a project variable that holds a generic OIDC account: the one the variables
/// library knows under that name.
/// </summary>
public static class GenericOidcVariableType
{
    public static readonly VariableType GenericOidcAccount = VariableType.GenericOidcAccount;
}
