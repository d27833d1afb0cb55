/*
 * Deploys a Tentacle package to one machine on a background task. It passes a fixed variable set:
 * the environment, project and retention-policy values are all set to ".Tentacle", and forced
 * redeployment is set to "True". The work runs through IPackageDeployer, which waits for the job
 * to finish.
 */
using System.Collections.Generic;
using Octopus.Core.Model;
using CalvaDor.Tasks.Deploy;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;
using Octopus.Tentacle.Contracts;
using Task = System.Threading.Tasks.Task;

namespace CalvaDor.Tasks.Upgrades
{
    public class DeployTentaclePackageActivity : Activity<DeployTentaclePackageActivity.Message>
    {
        readonly IPackageDeployer deployer;

        public DeployTentaclePackageActivity(IPackageDeployer deployer)
        {
            this.deployer = deployer;
        }

        public override Task Execute(Message message)
        {
            return StartNew(() =>
            {
                Log.Info("Begin deployment");

                // Each setting is added under both its current and its Legacy variable name, with
                // the same value.
                var variables = new List<Variable>();
                variables.Add(new Variable(SpecialVariables.Environment.Name, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Environment.Id, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Environment.LegacyEnvironmentId, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Environment.LegacyEnvironmentName, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Project.Id, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Project.LegacyProjectId, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Project.Name, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Project.LegacyProjectName, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.RetentionPolicySet, ".Tentacle"));
                variables.Add(new Variable(SpecialVariables.Deployment.ForcePackageRedeployment, "True"));
                variables.Add(new Variable(SpecialVariables.Deployment.LegacyForcePackageRedeployment, "True"));

                // Deploy blocks until the Tentacle job ends and throws if it failed, so
                // "Deployment complete!" is logged only after a successful deployment, and a
                // failure faults the returned task.
                deployer.Deploy(message.MachineToUpgrade, message.Package, variables, Log);

                Log.Info("Deployment complete!");
            });
        }

        public class Message : ActivityMessage
        {
            public MachineEndpoint MachineToUpgrade { get; set; }
            public StoredPackage Package { get; set; }
        }
    }
}
