/*
 * Creates IDeploymentPackageResolver instances on demand, with no arguments.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public interface IDeploymentPackageResolverFactory
{
    IDeploymentPackageResolver Create();
}
