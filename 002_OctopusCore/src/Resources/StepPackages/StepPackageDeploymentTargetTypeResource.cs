using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.StepPackages;

/// <summary>
/// A deployment target type that a step package defines, at one version: its id is the package
/// id, and its links lead to the UI, logo and schema of that version.
/// </summary>
public class StepPackageDeploymentTargetTypeResource : Resource
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<string> Categories { get; set; } = new();
    public bool Prerelease { get; set; }
}
