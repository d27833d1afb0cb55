/*
 * Configures a certificate for Tomcat on one target by having the target run a fixed Java class
 * with an environment-variable map. The map repeats the keystore handler's certificate entries:
 * variable, password, keystore file, alias, and the PEM key, certificate and subject looked up by
 * prefixing the certificate variable's value. It then adds the Tomcat settings read from the
 * step's variables. Execute validates its arguments and skips endpoints with no communication
 * style. It goes through DeployTomcatCertificate rather than InvokeJavaIntegrationLibrary.
 */
using System.Collections.Generic;
using EnsureThat;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatDeployCertificateActionHandler : ITargetActionHandler
    {
        readonly ILog log = Log.Octopus();
        private readonly ITargetFactory targetFactory;
        private string JavaClass => "com.octopus.calamari.tomcathttps.TomcatHttpsConfig";

        private IEnumerable<KeyValuePair<string, string>> EnvironmentVariables(VariableDictionary variables)
        {
            // The certificate variable must have a value; EnsureArg throws before any entry is
            // built, since three lookups below use that value as a prefix.
            EnsureArg.IsNotNull(variables.Get(SpecialVariables.Action.JavaKeystore.Variable), $"The variable {SpecialVariables.Action.JavaKeystore.Variable} can not return null");
            // Keys are fixed environment variable names sent with the Java class, and values are
            // raw variable lookups, so any unset Tomcat setting is passed as null. Example: a
            // certificate variable value of WebCert makes the key entries read
            // WebCert.PrivateKeyPem, WebCert.CertificatePem and WebCert.Subject.
            return new Dictionary<string, string>
            {
                {"OctopusEnvironment_Java_Certificate_Variable", variables.Get(SpecialVariables.Action.JavaKeystore.Variable)},
                {"OctopusEnvironment_Java_Certificate_Password", variables.Get(SpecialVariables.Action.JavaKeystore.Password)},
                {"OctopusEnvironment_Java_Certificate_KeystoreFilename", variables.Get(SpecialVariables.Action.JavaKeystore.KeystoreFilename)},
                {"OctopusEnvironment_Java_Certificate_KeystoreAlias", variables.Get(SpecialVariables.Action.JavaKeystore.KeystoreAlias)},
                {"OctopusEnvironment_Java_Certificate_Private_Key", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable) + ".PrivateKeyPem")},
                {"OctopusEnvironment_Java_Certificate_Public_Key", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable) + ".CertificatePem")},
                {"OctopusEnvironment_Java_Certificate_Public_Key_Subject", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable)  + ".Subject")},
                {"OctopusEnvironment_Tomcat_Certificate_Default", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.Default)},
                {"OctopusEnvironment_Tomcat_Certificate_Hostname", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.Hostname)},
                {"OctopusEnvironment_Tomcat_Certificate_CatalinaHome", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome)},
                {"OctopusEnvironment_Tomcat_Certificate_CatalinaBase", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.CatalinaBase)},
                {"OctopusEnvironment_Tomcat_Certificate_Port", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.Port)},
                {"OctopusEnvironment_Tomcat_Certificate_Service", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.Service)},
                {"OctopusEnvironment_Tomcat_Certificate_Implementation", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.Implementation)},
                {"OctopusEnvironment_Tomcat_Certificate_PrivateKeyFilename", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.PrivateKeyFilename)},
                {"OctopusEnvironment_Tomcat_Certificate_PublicKeyFilename", variables.Get(SpecialVariables.Action.TomcatDeployCertificate.PublicKeyFilename)},
            };
        }

        public TomcatDeployCertificateActionHandler(ITargetFactory targetFactory)
        {
            // A null factory is rejected here, so Execute can use it without a further check.
            EnsureArg.IsNotNull(targetFactory);
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            EnsureArg.IsNotNull(command);
            EnsureArg.IsNotNull(deploymentTarget);

            // Same skip rule as the other target handlers: no communication style means an info
            // log and a no-op return.
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {deploymentTarget.Name} will not be deployed to because it is a {deploymentTarget.Endpoint.GetType().Name}.");
                return;
            }

            var target = targetFactory.CreateTarget(deploymentTarget);
            var targetManifest = command.GetTargetManifest(deploymentTarget);
            var variables = targetManifest.GetVariables();

            // Calls the target's DeployTomcatCertificate with the class and map and requires the
            // returned result to be successful; unlike the package handlers, no output variables
            // are stored and no retention is planned.
            target.DeployTomcatCertificate(
                JavaClass,
                EnvironmentVariables(variables),
                targetManifest).EnsureSuccessful();
        }
    }
}
