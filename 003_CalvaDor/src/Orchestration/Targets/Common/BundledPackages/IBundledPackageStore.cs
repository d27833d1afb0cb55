/*
 * Serves packages bundled with the server. It looks up versions for Calamari flavours and
 * deployment tool packages, opens a stream for a given package version, and lists the available
 * Calamari and tool package versions.
 */
using System.Collections.Generic;
using System.IO;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public interface IBundledPackageStore
    {
        string GetVersion(CalamariFlavour calamari);
        /// <summary>
        /// Overload of GetVersion for deployment tool packages instead of Calamari flavours.
        /// </summary>
        string GetVersion(DeploymentToolPackage package);
        /// <summary>
        /// When compressionType is omitted, it defaults to default(CompressionType).
        /// </summary>
        Stream OpenPackageStream(IDeploymentPackageVersion deploymentPackageVersion, ITaskLog taskLog, CompressionType compressionType = default);
        List<AvailablePackageVersion> GetCalamariPackageVersions();
        List<AvailablePackageVersion> GetToolPackageVersions();
    }
}
