/*
 * Lists Tomcat variable names, all constants. They cover the deploy step's name, version,
 * controller, user, password and enabled flag, plus the certificate deployment's Catalina home and
 * base, implementation, key file names, service, port, host name and default flag.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredTomcatVariables
{
    /// <summary>
    /// Entries from SpecialVariables.Action.Tomcat and
    /// SpecialVariables.Action.TomcatDeployCertificate are mixed in this one array.
    /// </summary>
    public static string[] TomcatVariablesToIgnore =
    {
        SpecialVariables.Action.Tomcat.DeployName,
        SpecialVariables.Action.Tomcat.Version,
        SpecialVariables.Action.Tomcat.Controller,
        SpecialVariables.Action.Tomcat.User,
        SpecialVariables.Action.Tomcat.Password,
        SpecialVariables.Action.Tomcat.Enabled,
        SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome,
        SpecialVariables.Action.TomcatDeployCertificate.CatalinaBase,
        SpecialVariables.Action.TomcatDeployCertificate.Implementation,
        SpecialVariables.Action.TomcatDeployCertificate.PrivateKeyFilename,
        SpecialVariables.Action.TomcatDeployCertificate.PublicKeyFilename,
        SpecialVariables.Action.TomcatDeployCertificate.Service,
        SpecialVariables.Action.TomcatDeployCertificate.Port,
        SpecialVariables.Action.TomcatDeployCertificate.Hostname,
        SpecialVariables.Action.TomcatDeployCertificate.Default
    };
}
