/*
 * Creates package downloaders, optionally forcing downloads, logging to the given context.
 */
using Octopus.Core.Packages;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public interface IDeploymentPackageDownloaderFactory
    {
        IDeploymentPackageDownloader CreatePackageDownloader(bool forcePackageDownload, LogContext logContext);
    }
}
