/*
 * Runs a script on one tentacle as a step action. It relies on the shared base class for manifest
 * loading, supervision and artifact collection, and only builds the run command.
 */
using System.ComponentModel;
using System.Linq;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.Deploy.Script;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Variables;
using CalvaDor.Orchestration.Deploy.Steps;
using Pipefish;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Script
{
    [Description("Script Action")]
    public class ScriptActionOrchestrator : TentacleActionWithArtifacts<ScriptActionOrchestrationData, StartScriptActionCommand, TentacleScriptRunEvent>
    {
        public ScriptActionOrchestrator(IDeploymentManifestLoader deploymentManifestLoader, IDocumentStore store) : base(deploymentManifestLoader, store)
        {
        }

        protected override ICorrelatedMessage CreateTentacleRunCommand(StartScriptActionCommand message, IDeploymentManifest manifest, Machine tentacle, DeploymentAction action)
        {
            var variables = manifest.GetVariableDefinitions(action, tentacle);
            var tentacleActivity = Activity.CreateChildFormat("Tentacle script execution");
            // The script text is read from the resolved variables under the script-body special
            // variable, so it is sent both as its own argument and inside the full variable list.
            var scriptBody = variables.Get(SpecialVariables.Action.Script.ScriptBody);
            return new TentacleRunScriptCommand(tentacleActivity, scriptBody, variables.ToList());
        }
    }
}
