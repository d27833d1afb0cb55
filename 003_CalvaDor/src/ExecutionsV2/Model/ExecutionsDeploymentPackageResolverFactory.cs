/*
 * Factory that creates deployment package resolvers drawing on one fixed set of available
 * packages.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.ExecutionsV2.Model
{
    public class ExecutionsDeploymentPackageResolverFactory : IDeploymentPackageResolverFactory
    {
        readonly AvailablePackages context;

        public ExecutionsDeploymentPackageResolverFactory(AvailablePackages availablePackages)
        {
            context = availablePackages;
        }

        public IDeploymentPackageResolver Create()
        {
            // Each call returns a new resolver, but all of them share the same AvailablePackages
            // instance and use an InvalidBundledPackageStore for bundled packages.
            return new DeploymentPackageResolver(new InvalidBundledPackageStore(), context, useAvailablePackages: true);
        }
    }
}
