using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages;

public interface IDiffableBundledPackageStore
{
    /// <returns>A stream of the bundled package and a boolean indicating if the file was served from a remote location.</returns>
    Task<(Stream stream, bool includesDiff)> GetStream(
        IDeploymentPackageVersion packageVersion,
        IBootstrapperScriptGenerator bootstrapperScriptGenerator,
        PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
