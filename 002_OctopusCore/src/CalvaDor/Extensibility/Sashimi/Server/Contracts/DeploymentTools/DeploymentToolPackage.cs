namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

/// <summary>
/// The package that carries a deployment tool for one platform: the tool and the package id.
/// </summary>
public class DeploymentToolPackage
{
    public DeploymentToolPackage(IDeploymentTool tool, string id)
    {
        Tool = tool;
        Id = id;
    }

    public IDeploymentTool Tool { get; }

    public string Id { get; }

    public override string ToString() => Id;
}
