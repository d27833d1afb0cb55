/*
 * Creates a DeploymentPackageResolver whose version source follows the
 * centralized-available-packages toggle. With the toggle on, packages are loaded from the
 * repository and the resolver is told to use them. With it off, an empty AvailablePackages is
 * passed and the resolver reads versions from the bundled package store.
 */
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class DeploymentPackageResolverFactory : IDeploymentPackageResolverFactory
{
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly AvailablePackageRepository availablePackageRepository;
    private readonly CentralizedAvailablePackagesFeatureToggle centralizedAvailablePackagesFeatureToggle;

    public DeploymentPackageResolverFactory(IBundledPackageStore bundledPackageStore,
        AvailablePackageRepository availablePackageRepository,
        CentralizedAvailablePackagesFeatureToggle centralizedAvailablePackagesFeatureToggle)
    {
        this.bundledPackageStore = bundledPackageStore;
        this.availablePackageRepository = availablePackageRepository;
        this.centralizedAvailablePackagesFeatureToggle = centralizedAvailablePackagesFeatureToggle;
    }

    public IDeploymentPackageResolver Create()
    {
        var availablePackages = GetAvailablePackages();
        return new DeploymentPackageResolver(bundledPackageStore, availablePackages, centralizedAvailablePackagesFeatureToggle.IsEnabled);
    }

    AvailablePackages GetAvailablePackages()
    {
        // Only this branch touches the repository, so with the toggle off no available-package
        // lookup happens.
        if (centralizedAvailablePackagesFeatureToggle.IsEnabled)
            return availablePackageRepository.GetAvailablePackages();

        // An empty set, so the resolver is always given a non-null value.
        return new AvailablePackages([], []);
    }
}
