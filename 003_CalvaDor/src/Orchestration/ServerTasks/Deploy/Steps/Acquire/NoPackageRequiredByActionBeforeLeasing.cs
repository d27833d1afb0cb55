using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

/// <summary>
/// Marks an action dependency that needs no package acquisition.
/// </summary>
public class NoPackageRequiredByActionBeforeLeasing : DependencyRequiredByActionBeforeLeasing
{
    public PackageIdentity Identifier { get; }
}
