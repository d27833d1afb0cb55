using Octopus.Variables;

namespace Octopus.Core.Accounts;

/// <summary>
/// The variable type of a project variable that holds a username/password account. Its id is the
/// one the variable editor's control type for such accounts carries.
/// </summary>
public static class UsernamePasswordVariableType
{
    public static readonly VariableType UsernamePasswordAccount = new("UsernamePasswordAccount");
}
