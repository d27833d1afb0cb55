/*
 * Builds the StartScriptCommand objects that Azure workers run locally. These cover ad hoc
 * scripts, scripts from packages, and deployments to web apps, cloud services, Service Fabric
 * applications and resource groups. Every method takes the target manifest and the precondition
 * checks that travel with the command. The deployment methods also take the package path, and the
 * resource group method also takes a template and its parameters as strings.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Common;
using System.Collections.Generic;

namespace Octopus.Worker.Azure
{
    public interface IAzureCommandFactory
    {
        StartScriptCommand RunScript(
            string scriptBody, 
            ScriptSyntax syntax, 
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand RunScriptFromPackage(
            string packagePath, 
            string scriptFileName, 
            string scriptParameters,
            TargetManifest targetManifest, 
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand DeployAzureWebApp(
            string packagePath,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand DeployAzureCloudService(
            string packagePath,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand DeployAzureServiceFabricApp(
            string packagePath,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);

        StartScriptCommand DeployAzureResourceGroup(
            string package,
            string template,
            string templateParameters,
            TargetManifest targetManifest,
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
