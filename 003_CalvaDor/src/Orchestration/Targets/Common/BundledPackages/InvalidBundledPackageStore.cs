/*
 * Implements IBundledPackageStore with members that each throw InvalidOperationException, so any
 * code path that reaches this store fails at once and returns no version, list or stream.
 */
using System.Collections.Generic;
using System.IO;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class InvalidBundledPackageStore : IBundledPackageStore
    {
        public string GetVersion(CalamariFlavour calamari)
        {
            throw new System.InvalidOperationException("This bundled package store is designed to not be used.");
        }

        public string GetVersion(DeploymentToolPackage package)
        {
            throw new System.InvalidOperationException("This bundled package store is designed to not be used.");
        }

        /// <summary>
        /// Throws regardless of its arguments; because DiffableBundledPackageStore opens its stream
        /// before any other check, wrapping this store makes every GetStream call throw.
        /// </summary>
        public Stream OpenPackageStream(IDeploymentPackageVersion deploymentPackageVersion, ITaskLog taskLog, CompressionType compressionType = CompressionType.Zip)
        {
            throw new System.InvalidOperationException("This bundled package store is designed to not be used.");
        }

        public List<AvailablePackageVersion> GetCalamariPackageVersions()
        {
            throw new System.InvalidOperationException("This bundled package store is designed to not be used.");
        }

        public List<AvailablePackageVersion> GetToolPackageVersions()
        {
            throw new System.InvalidOperationException("This bundled package store is designed to not be used.");
        }
    }
}
