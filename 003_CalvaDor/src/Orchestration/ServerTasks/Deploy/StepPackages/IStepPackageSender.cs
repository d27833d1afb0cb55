/*
 * Contract for finding a deployment package version and producing a stream of it, in the requested
 * compression, to send to a target; the try pattern reports whether one was produced.
 */
using System.IO;
using System.IO.Compression;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public interface IStepPackageSender
{
    bool TryGetPackageStreamToSendToTarget(IDeploymentPackageVersion deploymentPackageVersion, CompressionType compressionType, ITaskLog taskLog, out Stream? stream);
}
