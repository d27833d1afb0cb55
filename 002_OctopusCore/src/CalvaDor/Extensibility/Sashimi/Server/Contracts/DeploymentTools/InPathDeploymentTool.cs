namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

/// <summary>
/// A tool with one package for every platform it supports (its package id is ToolId itself), put
/// on the path of the scripts that use it.
/// </summary>
public class InPathDeploymentTool : IDeploymentTool
{
    public InPathDeploymentTool(DeploymentToolId id, string toolId, string? subFolder, string? toolPathVariableToSet, string[] supportedPlatforms)
    {
        Id = id;
        ToolId = toolId;
        SubFolder = subFolder;
        ToolPathVariableToSet = toolPathVariableToSet;
        SupportedPlatforms = supportedPlatforms;
    }

    public DeploymentToolId Id { get; }

    public string ToolId { get; }

    public string? SubFolder { get; }

    public bool AddToPath => true;

    public string? ToolPathVariableToSet { get; }

    public string[] SupportedPlatforms { get; }

    public DeploymentToolPackage? GetCompatiblePackage(string platform)
        => SupportedPlatforms.Contains(platform) ? new DeploymentToolPackage(this, ToolId) : null;
}
