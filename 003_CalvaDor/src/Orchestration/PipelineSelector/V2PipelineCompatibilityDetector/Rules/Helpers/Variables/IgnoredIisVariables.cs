/*
 * Lists IIS variable names for web sites, web applications and virtual directories. They cover
 * names, deployment type, application pool identity, user name and password, bindings,
 * authentication switches, virtual paths and web root type. Site name and application pool name
 * use a separate constant for each group, so each group keeps its own entry.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredIisVariables
{
    /// <summary>
    /// Web root type and application pool password are string literals, and every other entry is a
    /// SpecialVariables.Action.Iis constant.
    /// </summary>
    public static string[] IISVariablesToIgnore =
    {
        SpecialVariables.Action.Iis.WebSite.ApplicationPoolIdentityType,
        SpecialVariables.Action.Iis.WebSite.Bindings,
        SpecialVariables.Action.Iis.WebSite.DeploymentType,
        SpecialVariables.Action.Iis.WebSite.EnableAnonymousAuthentication,
        SpecialVariables.Action.Iis.WebSite.EnableBasicAuthentication,
        SpecialVariables.Action.Iis.WebSite.EnableWindowsAuthentication,
        "Octopus.Action.WebApplication.WebRootType",
        SpecialVariables.Action.Iis.WebSite.WebSiteName,
        SpecialVariables.Action.Iis.WebSite.ApplicationPoolName,
        SpecialVariables.Action.Iis.WebApplication.WebSiteName,
        SpecialVariables.Action.Iis.WebApplication.ApplicationPoolName,
        SpecialVariables.Action.Iis.WebApplication.VirtualPath,
        SpecialVariables.Action.Iis.WebSite.ApplicationPoolUserName,
        "Octopus.Action.IISWebSite.ApplicationPoolPassword",
        SpecialVariables.Action.Iis.VirtualDirectory.WebSiteName,
        SpecialVariables.Action.Iis.VirtualDirectory.VirtualPath
    };
}
