/*
 * Synchronously resolves the packages for a Calamari flavour, a set of deployment tools, a tool
 * platform and target details, under a platform constraint, into one ResolvedDeploymentPackages.
 */
using ResolvedDeploymentPackages = CalvaDor.ExecutionsV2.Model.ResolvedDeploymentPackages;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public interface IDeploymentPackageResolver
{
    /// <summary>
    /// ResolvedDeploymentPackages here is the alias declared at the top of the file for the
    /// ExecutionsV2 model type.
    /// </summary>
    ResolvedDeploymentPackages ResolveAll(CalamariFlavour flavour,
        IEnumerable<IDeploymentTool> tools,
        string toolPlatform,
        ExecutionTargetDetails executionTargetDetails,
        CalamariPlatformConstraint constraint,
        ITaskLog taskLog);
}
