using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;

/// <summary>
/// What a package installation side effect gives the agent command that uploads the package: the
/// package and its file name, and how the upload script is isolated.
/// </summary>
public interface IHaveStartPackageInstallationExecuteScriptCommandData
{
    ScriptExecutionId ScriptExecutionId { get; }
    IDeploymentPackageVersion DeploymentPackageVersion { get; }
    string PackageFilename { get; }
    ScriptIsolationLevel ScriptIsolationLevel { get; }
    string? IsolationMutexName { get; }
}
