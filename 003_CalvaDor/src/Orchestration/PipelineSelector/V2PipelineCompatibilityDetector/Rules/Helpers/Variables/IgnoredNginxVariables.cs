using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

/// <summary>
/// Settings used by the NGINX step that the compatibility check skips.
/// </summary>
public class IgnoredNginxVariables
{
    /// <summary>
    /// This is a public, mutable array, so any caller can change it at runtime.
    /// </summary>
    public static string[] NginxVariablesToIgnore =
    {
        SpecialVariables.Action.Nginx.ServerConfigName,
        SpecialVariables.Action.Nginx.Bindings,
        SpecialVariables.Action.Nginx.HostName,
        SpecialVariables.Action.Nginx.Locations
    };
}
