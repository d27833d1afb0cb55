/*
 * Runs a certificate import on one deployment target. A target whose endpoint has no communication
 * style is logged and skipped. Any other target is wrapped by the factory and given the command's
 * manifest for that target, and the returned result is checked for failure.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Foundation;
using CalvaDor.Orchestration.Targets;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Certificates
{
    public class ImportCertificateActionHandler : ITargetActionHandler
    {
        private readonly ILog log = Log.Octopus();
        private readonly ITargetFactory targetFactory;

        public ImportCertificateActionHandler(ITargetFactory targetFactory)
        {
            this.targetFactory = targetFactory;
        }

        public void Execute(ActionCommand command, DeploymentTarget deploymentTarget)
        {
            // Such targets are skipped, not failed: the method logs the endpoint's type name and
            // returns, so execution carries on without an exception.
            if (deploymentTarget.Endpoint.CommunicationStyle == CommunicationStyle.None)
            {
                log.Info("The machine " + deploymentTarget.Name + " will not be deployed to because it is a "
                         + deploymentTarget.Endpoint.GetType().Name + ".");
                return;
            }

            var target = targetFactory.CreateTarget(deploymentTarget);

            var manifest = command.GetTargetManifest(deploymentTarget);
            var result = target.ImportCertificate(manifest);
            result.EnsureSuccessful();
        }
    }
}
