/*
 * Deploys a certificate as a Java keystore on one target by running a fixed Java class there.
 * Execute validates its arguments, skips endpoints with no communication style and builds the
 * target from the factory. It passes the class name plus an environment-variable map built from
 * the target manifest's variables. EnvironmentVariables requires the certificate variable and uses
 * its value as the prefix for looking up the certificate's private key, PEM certificate and
 * subject.
 */
using System.Collections.Generic;
using EnsureThat;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaKeystoreActionHandler : ITargetActionHandler
    {
        readonly ILog log = Log.Octopus();
        private readonly ITargetFactory targetFactory;
        private string JavaClass => "com.octopus.calamari.keystore.KeystoreConfig";

        private IEnumerable<KeyValuePair<string, string>> EnvironmentVariables(VariableDictionary variables)
        {
            // EnsureArg fails fast when the certificate variable has no value, because three
            // entries below use that value as a variable-name prefix.
            EnsureArg.IsNotNull(variables.Get(SpecialVariables.Action.JavaKeystore.Variable), $"The variable {SpecialVariables.Action.JavaKeystore.Variable} can not return null");
            // The last three entries read variables named after the certificate variable's value:
            // if it holds MyCert, they read MyCert.PrivateKeyPem, MyCert.CertificatePem and
            // MyCert.Subject. Password, keystore filename and alias are passed through exactly as
            // looked up, which may be null.
            return new Dictionary<string, string>
            {
                {"OctopusEnvironment_Java_Certificate_Variable", variables.Get(SpecialVariables.Action.JavaKeystore.Variable)},
                {"OctopusEnvironment_Java_Certificate_Password", variables.Get(SpecialVariables.Action.JavaKeystore.Password)},
                {"OctopusEnvironment_Java_Certificate_KeystoreFilename", variables.Get(SpecialVariables.Action.JavaKeystore.KeystoreFilename)},
                {"OctopusEnvironment_Java_Certificate_KeystoreAlias", variables.Get(SpecialVariables.Action.JavaKeystore.KeystoreAlias)},
                {"OctopusEnvironment_Java_Certificate_Private_Key", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable) + ".PrivateKeyPem")},
                {"OctopusEnvironment_Java_Certificate_Public_Key", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable) + ".CertificatePem")},
                {"OctopusEnvironment_Java_Certificate_Public_Key_Subject", variables.Get(variables.Get(SpecialVariables.Action.JavaKeystore.Variable) + ".Subject")},
            };
        }

        public JavaKeystoreActionHandler(ITargetFactory targetFactory)
        {
            EnsureArg.IsNotNull(targetFactory);
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // Arguments are checked before the endpoint is read, so a null command or target fails
            // with an argument error instead of during the skip test.
            EnsureArg.IsNotNull(command);
            EnsureArg.IsNotNull(deploymentTarget);
            
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {deploymentTarget.Name} will not be deployed to because it is a {deploymentTarget.Endpoint.GetType().Name}.");
                return;
            }

            var target = targetFactory.CreateTarget(deploymentTarget);
            var targetManifest = command.GetTargetManifest(deploymentTarget);
            var variables = targetManifest.GetVariables();

            target.InvokeJavaIntegrationLibrary(
                JavaClass,
                EnvironmentVariables(variables),
                targetManifest).EnsureSuccessful();
        }
    }
}
