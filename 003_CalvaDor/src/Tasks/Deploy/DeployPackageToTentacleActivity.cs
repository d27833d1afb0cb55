/*
 * Deploys one package to one machine. Inside a task started by StartNew, it gathers the variables
 * that apply to this machine and step, then passes the machine's endpoint, the package, those
 * variables and this activity's log to the injected IPackageDeployer.
 */
using Octopus.Core;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;
using Octopus.Core.Model;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Tasks.Deploy
{
    public class DeployPackageToTentacleActivity : Activity<DeployPackageToTentacleActivity.Message>
    {
        readonly IPackageDeployer deployer;

        public DeployPackageToTentacleActivity(IPackageDeployer deployer)
        {
            this.deployer = deployer;
        }

        public override System.Threading.Tasks.Task Execute(Message message)
        {
            return StartNew(() =>
            {
                Log.Info("Begin deployment");

                // Both Machine and Step are set in the criteria, so machine-specific values can
                // apply here, unlike the step-only gathering in DeployPackageActivity.
                var deploymentVariables = message.Context.GatherVariables(new VariableCriteria
                {
                    Machine = message.Machine,
                    Step = message.Step
                });

                // The cancellation check comes after the variables are gathered and before the
                // deployer is called, so a task cancelled during gathering never starts the
                // deploy.
                EnsureNotCanceled();

                deployer.Deploy(message.Machine.Endpoint, message.Package, deploymentVariables.AsList(), Log);
            });
        }

        public class Message : ActivityMessage
        {
            public StoredPackage Package { get; set; }
            public Machine Machine { get; set; }
            public PackageStep Step { get; set; }
            public IDeploymentContext Context { get; set; }
        }
    }
}
