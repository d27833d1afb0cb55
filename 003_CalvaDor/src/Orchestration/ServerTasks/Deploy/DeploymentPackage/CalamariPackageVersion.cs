using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;

public class CalamariPackageVersion : IDeploymentPackageVersion
{
    public CalamariPackageVersion(CalamariPackage package, string version)
    {
        Package = package;
        Version = version;
    }

    public CalamariPackage Package { get; }
    public string Version { get; }
    public string IdAndVersion => Package.Id + "." + Version;
    public string PackageId => Package.Id;
    public string ToolId => Package.Flavour.Id;
}
