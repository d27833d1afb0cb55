/*
 * Deploys a package to one tentacle as a step action. The shared base class loads the deployment
 * manifest, supervises the run and handles the results. This subclass only builds the tentacle
 * command: it logs under a child activity named for the package and machine, and sends the package
 * with its variables.
 */
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.Deploy.Package;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Variables;
using CalvaDor.Orchestration.Deploy.Steps;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Package
{
    [Description("Package Deployment")]
    public class DeployPackageActionOrchestrator : TentacleActionWithArtifacts<PackageActionOrchestrationData, StartDeployPackageActionCommand, TentaclePackageDeployedEvent>
    {
        public DeployPackageActionOrchestrator(IDeploymentManifestLoader deploymentManifestLoader, IDocumentStore store) : base(deploymentManifestLoader, store)
        {
        }

        protected override ICorrelatedMessage CreateTentacleRunCommand(StartDeployPackageActionCommand message, IDeploymentManifest manifest, Machine tentacle, DeploymentAction action)
        {
            var childLogger = Activity.CreateChildFormat("Deploy {0} on {1}", message.Package.PackageId, tentacle.Name);
            // The manifest's variables for this action and machine come first, and the special
            // variables carried by the start message are appended after them.
            var variables = manifest.GetVariableDefinitions(action, tentacle).Concat(message.SpecialVariables).ToList();

            return new TentacleDeployPackageCommand(childLogger, message.Package, variables);
        }
    }
}
