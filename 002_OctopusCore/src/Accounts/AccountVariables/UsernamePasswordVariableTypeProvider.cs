/*
 * Pairs the username and password account variable type with the Projects document type through
 * the provider contract.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;

namespace Octopus.Core.Accounts.AccountVariables;

public class UsernamePasswordVariableTypeProvider : IVariableTypeProvider
{
    public VariableType VariableType => UsernamePasswordVariableType.UsernamePasswordAccount;
    /// <summary>
    /// The contract allows null here, but this provider always answers Projects.
    /// </summary>
    public DocumentType? DocumentType => CalvaDor.Extensibility.Sashimi.Server.Contracts.DocumentType.Projects;
}
