/*
 * Stops package deployment to Cloud Region targets. Contribute logs an info message naming the
 * target, or "<unknown>" when it has no name, and returns a skip result for that target type.
 * Every other type gets the default package deployment result.
 */
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Model.Machines.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure
{
    public class CloudRegionPackageContributor: IContributeToPackageDeployment
    {
        public PackageContributionResult Contribute(DeploymentTargetType deploymentTargetType, IActionHandlerContext context, ITaskLog taskLog)
        {
            if (deploymentTargetType == CloudRegionEndpoint.CloudRegionDeploymentTargetType)
            {
                taskLog.Info($"The machine {context.DeploymentTargetName ?? "<unknown>"} will not be deployed to because it is a Cloud Region.");
                return PackageContributionResult.SkipPackageDeployment();
            }
            
            return PackageContributionResult.DoDefaultPackageDeployment();
        }
    }
}
