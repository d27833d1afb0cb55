/*
 * Gathers the account special-variable names for id, name, type, token, username and password into
 * one shared list.
 */
using System.Collections.Generic;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredAccountVariables
{
    /// <summary>
    /// Readonly and typed as IReadOnlyCollection, so readers get no setter and no Add method.
    /// </summary>
    public static readonly IReadOnlyCollection<string> AccountVariablesToIgnore =
    [
        SpecialVariables.Account.Id,
        SpecialVariables.Account.Name,
        SpecialVariables.Account.AccountType,
        SpecialVariables.Account.Token,
        SpecialVariables.Account.Username,
        SpecialVariables.Account.Password
    ];
}
