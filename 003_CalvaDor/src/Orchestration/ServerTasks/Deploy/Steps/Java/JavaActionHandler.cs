/*
 * Deploys a staged Java package to one deployment target. Endpoints with no communication style
 * are skipped. For any other target it builds a target object from the factory and sends the
 * staged package along with that target's manifest. It then stores the output variables and plans
 * retention before checking the result for success. Both the Java archive step definition and the
 * Tomcat deploy step definition name this handler.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaActionHandler : ITargetActionHandler
    {
        private readonly ITargetFactory targetFactory;
        readonly ILog log = Log.Octopus();

        public JavaActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // Endpoints with CommunicationStyle.None get an info log and a plain return, so the
            // step does not fail for them.
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info($"The machine {deploymentTarget.Name} will not be deployed to because it is a {deploymentTarget.Endpoint.GetType().Name}.");
                return;
            }

            var stagedPackage = command.GetStagedPackage(deploymentTarget);
            log.Info($"Deploying Java package '{stagedPackage.FullPathOnRemoteMachine}' to machine '{deploymentTarget.Endpoint}'");

            var target = targetFactory.CreateTarget(deploymentTarget);
            var targetManifest = command.GetTargetManifest(deploymentTarget);

            var result = target.DeployJavaPackage(stagedPackage, targetManifest);
            // Output variables are stored and retention is planned before EnsureSuccessful is
            // called, so both are recorded even for a result that then fails the check.
            command.StoreOutputVariables(result.OutputVariables, deploymentTarget);

            command.PlanRetentionPolicy(deploymentTarget);

            result.EnsureSuccessful();
        }
    }
}
