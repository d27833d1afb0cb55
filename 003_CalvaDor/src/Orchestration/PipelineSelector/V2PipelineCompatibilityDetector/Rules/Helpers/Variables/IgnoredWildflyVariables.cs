/*
 * Holds a public static array of WildFly action variable names, grouped as variables to ignore. It
 * covers deployment, controller connection, server groups and certificate or Elytron settings.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredWildflyVariables
{
    /// <summary>
    /// Eighteen entries, each taken from SpecialVariables.Action.WildFly rather than written as
    /// literals. A new WildFly variable must be appended here to be included.
    /// </summary>
    public static string[] WildflyVariablesToIgnore =
    [
        SpecialVariables.Action.WildFly.DeployName,
        SpecialVariables.Action.WildFly.Controller,
        SpecialVariables.Action.WildFly.Port,
        SpecialVariables.Action.WildFly.Protocol,
        SpecialVariables.Action.WildFly.User,
        SpecialVariables.Action.WildFly.Password,
        SpecialVariables.Action.WildFly.ServerType,
        SpecialVariables.Action.WildFly.Enabled,
        SpecialVariables.Action.WildFly.EnabledServerGroup,
        SpecialVariables.Action.WildFly.DisabledServerGroup,
        SpecialVariables.Action.WildFly.CertificateProfiles,
        SpecialVariables.Action.WildFly.DeployCertificate,
        SpecialVariables.Action.WildFly.CertificateRelativeTo,
        SpecialVariables.Action.WildFly.HTTPSPortBindingName,
        SpecialVariables.Action.WildFly.SecurityRealmName,
        SpecialVariables.Action.WildFly.ElytronKeystoreName,
        SpecialVariables.Action.WildFly.ElytronKeymanagerName,
        SpecialVariables.Action.WildFly.ElytronSSLContextName
    ];
}
