namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

/// <summary>
/// The package that carries a deployment tool for one platform: the tool, the package id and
/// the module paths inside the package that the bootstrapper scripts load (none unless given).
/// </summary>
public class DeploymentToolPackage
{
    public DeploymentToolPackage(IDeploymentTool tool, string id, IReadOnlyList<string>? bootstrapperModulePaths = null)
    {
        Tool = tool;
        Id = id;
        BootstrapperModulePaths = bootstrapperModulePaths ?? Array.Empty<string>();
    }

    public IDeploymentTool Tool { get; }

    public string Id { get; }

    /// <summary>
    /// Paths relative to the package folder; the generators prefix each with the folder.
    /// </summary>
    public IReadOnlyList<string> BootstrapperModulePaths { get; }

    public override string ToString() => Id;
}
