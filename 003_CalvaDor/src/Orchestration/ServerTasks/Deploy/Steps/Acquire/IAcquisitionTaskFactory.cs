/*
 * Declares a factory that creates an IAcquisitionTask from an AcquisitionTaskPlan, a package
 * downloader and a git resource package creator.
 */
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public interface IAcquisitionTaskFactory
{
    IAcquisitionTask CreateFromPlan(
        AcquisitionTaskPlan plan,
        IDeploymentPackageDownloader deploymentPackageDownloaderFactory,
        IGitResourcePackageCreator gitResourcePackageCreator);
}
