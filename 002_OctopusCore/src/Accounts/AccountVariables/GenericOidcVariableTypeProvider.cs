/*
 * Pairs the generic OIDC account variable type with the Projects document type through the
 * provider contract, returning the same two fixed values on every read.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;

namespace Octopus.Core.Accounts.AccountVariables;

public class GenericOidcVariableTypeProvider : IVariableTypeProvider
{
    public VariableType VariableType => GenericOidcVariableType.GenericOidcAccount;
    /// <summary>
    /// The contract allows null here, but this provider never returns it.
    /// </summary>
    public DocumentType? DocumentType => CalvaDor.Extensibility.Sashimi.Server.Contracts.DocumentType.Projects;
}
