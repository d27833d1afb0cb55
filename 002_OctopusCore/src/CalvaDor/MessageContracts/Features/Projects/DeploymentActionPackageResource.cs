namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A package of a deployment action: the action and the package reference, by id or by name. A
/// null package reference means the action's primary package.
/// </summary>
public class DeploymentActionPackageResource
{
    public DeploymentActionIdOrName DeploymentAction { get; set; } = default!;

    public PackageReferenceIdOrName? PackageReference { get; set; }
}
