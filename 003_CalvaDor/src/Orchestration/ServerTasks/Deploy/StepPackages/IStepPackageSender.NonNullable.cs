/*
 * Declares a try-pattern call for a package version and a CompressionType: it returns a bool and
 * hands back the package Stream through an out parameter.
 */
using System.IO;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public interface IStepPackageSender
{
    bool TryGetPackageStreamToSendToTarget(IDeploymentPackageVersion deploymentPackageVersion, CompressionType compressionType, ITaskLog taskLog, out Stream stream);
}
