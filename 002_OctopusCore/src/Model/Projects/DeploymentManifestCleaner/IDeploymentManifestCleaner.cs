/*
 * Runs deployment manifest clean-up asynchronously, writing progress to the given task log, and
 * can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Model.Projects.DeploymentManifestCleaner
{
    public interface IDeploymentManifestCleaner
    {
        Task Execute(ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
