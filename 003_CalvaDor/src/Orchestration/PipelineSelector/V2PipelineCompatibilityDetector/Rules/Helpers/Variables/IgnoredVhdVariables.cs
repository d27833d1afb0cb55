/*
 * Holds a public static array of the three SpecialVariables.Action.Vhd names, grouped as variables
 * to ignore.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredVhdVariables
{
    public static string[] VhdVariablesToIgnore =
    [
        SpecialVariables.Action.Vhd.ApplicationPath,
        SpecialVariables.Action.Vhd.DeployVhdToVm,
        SpecialVariables.Action.Vhd.VmName
    ];
}
