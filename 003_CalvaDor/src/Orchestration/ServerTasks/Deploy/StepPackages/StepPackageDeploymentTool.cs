using CalvaDor.Orchestration.Targets.Common.BundledPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

/// <summary>
/// Exposes the version it was built with, alongside the tool identity taken from the step package
/// tool finder.
/// </summary>
public class StepPackageDeploymentTool(string version) : PlatformAgnosticDeploymentTool(StepPackageToolPackageFinder.ToolId, StepPackageToolPackageFinder.NugetPackageId, version, StepPackageToolPackageFinder.EmbeddedResourceName)
{
    public string Version { get; } = version;
}
