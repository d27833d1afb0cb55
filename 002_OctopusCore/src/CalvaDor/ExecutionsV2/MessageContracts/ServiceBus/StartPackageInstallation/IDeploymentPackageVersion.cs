/*
 * Exposes four read-only strings that describe a deployment package: its package id, its version,
 * a combined id-and-version form and a tool id.
 */
namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation
{
    public interface IDeploymentPackageVersion
    {
        string Version { get; }
        string IdAndVersion { get; }
        string PackageId { get; }
        string ToolId { get; }
    }
}
