namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

/// <summary>
/// A tool shipped to the machine beside the deployment tool: its ids, where it lands, whether it
/// goes on the path or into a variable, the platforms it supports and its package for a platform.
/// </summary>
public interface IDeploymentTool
{
    DeploymentToolId Id { get; }

    /// <summary>
    /// The id its packages are found by; a platform is appended to it for platform packages.
    /// </summary>
    string ToolId { get; }

    /// <summary>
    /// The directory under the deployment tool's directory where the tool lands; none for the
    /// tool's own id.
    /// </summary>
    string? SubFolder { get; }

    bool AddToPath { get; }

    /// <summary>
    /// The variable that receives the tool's path, if any.
    /// </summary>
    string? ToolPathVariableToSet { get; }

    string[] SupportedPlatforms { get; }

    /// <summary>
    /// The tool's package for a platform (such as "linux-x64"); none when it has none there.
    /// </summary>
    DeploymentToolPackage? GetCompatiblePackage(string platform);
}
