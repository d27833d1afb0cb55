using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

/// <summary>
/// A platform-agnostic deployment tool built from a step package id, which it passes to both base
/// arguments, plus its version string.
/// </summary>
public class StepPackageDeploymentTool(string id, string version) : PlatformAgnosticDeploymentTool(new DeploymentToolId(id), id)
{
    public string Version { get; } = version;
}
