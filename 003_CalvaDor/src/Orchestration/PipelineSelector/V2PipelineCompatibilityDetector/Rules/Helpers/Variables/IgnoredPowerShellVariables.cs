/*
 * Lists PowerShell action variable names for running without a profile, run-as user name and
 * password, edition, unique cache path, and a literal debug mode entry.
 */
using System.Collections.Generic;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public static class IgnoredPowerShellVariables
{
    /// <summary>
    /// Readonly and typed as IReadOnlyCollection, unlike the string[] lists beside it.
    /// </summary>
    public static readonly IReadOnlyCollection<string> PowerShellVariablesToIgnore =
    [
        SpecialVariables.Action.PowerShell.ExecuteWithoutProfile,
        SpecialVariables.Action.PowerShell.UserName,
        SpecialVariables.Action.PowerShell.Password,
        SpecialVariables.Action.PowerShell.Edition,
        SpecialVariables.Action.PowerShell.UniqueCachePath,
        "Octopus.Action.PowerShell.DebugMode"
    ];
}
