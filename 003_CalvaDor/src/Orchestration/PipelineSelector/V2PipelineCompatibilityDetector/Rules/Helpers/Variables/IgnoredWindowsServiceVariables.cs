/*
 * Holds a public static array of twelve Windows Service action variable names, grouped as
 * variables to ignore.
 */
namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredWindowsServiceVariables
{
    /// <summary>
    /// Written as string literals, all under the "Octopus.Action.WindowsService." prefix, rather
    /// than taken from SpecialVariables constants.
    /// </summary>
    public static string[] WindowsServiceVariablesToIgnore =
    [
        "Octopus.Action.WindowsService.Arguments",
        "Octopus.Action.WindowsService.CreateOrUpdateService",
        "Octopus.Action.WindowsService.CustomAccountName",
        "Octopus.Action.WindowsService.CustomAccountPassword",
        "Octopus.Action.WindowsService.Dependencies",
        "Octopus.Action.WindowsService.Description",
        "Octopus.Action.WindowsService.DesiredStatus",
        "Octopus.Action.WindowsService.DisplayName",
        "Octopus.Action.WindowsService.ExecutablePath",
        "Octopus.Action.WindowsService.ServiceAccount",
        "Octopus.Action.WindowsService.ServiceName",
        "Octopus.Action.WindowsService.StartMode"
    ];
}
