using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.HostServices.Model;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

/// <summary>
/// Links a package reference to the deployment action package that declares it.
/// </summary>
public class ActionPackageReference : PackageReference
{
    public DeploymentActionPackage DeploymentActionPackage { get; }
}
