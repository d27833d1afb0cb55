/*
 * Pairs a deployment tool package with its resolved version. IdAndVersion joins the package id and
 * version with a dot, so "P" and "2.0.0" give "P.2.0.0", and ToolId comes from the package's tool.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class DeploymentToolPackageVersion : IDeploymentPackageVersion
{
    public DeploymentToolPackageVersion(DeploymentToolPackage package, string version)
    {
        Package = package;
        Version = version;
    }

    public DeploymentToolPackage Package { get; }
    public string Version { get; }
    public string IdAndVersion => Package.Id + "." + Version;
    public string PackageId => Package.Id;
    public string ToolId => Package.Tool.ToolId;
}
