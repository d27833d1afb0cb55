/*
 * Resolves versions and opens content streams for bundled packages by asking several sources in a
 * fixed order and taking the first answer. A custom package directory is consulted first, but only
 * when it is configured. Calamari packages then fall back to the consolidated package. Deployment
 * tool packages fall back to the program directory, then the tools package store, and finally the
 * step package sender. The sources are injected once and never replaced, so the store keeps no
 * state of its own between calls. OpenPackageStream is the single entry point for streams and
 * branches on the concrete type of the requested version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Octopus.Calamari.ConsolidatedPackage.Api;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class BundledPackageStore : IBundledPackageStore
    {
        private readonly CustomDirectoryBundledPackageSourceBase customDirectorySourceBase;
        private readonly ProgramDirectoryBundledPackageSourceBase programDirectorySourceBase;
        private readonly ConsolidatedPackageBundledPackageSource consolidatedPackageSource;
        private readonly ToolsPackageStore toolsPackageStore;
        private readonly IStepPackageSender stepPackageSender;
        
        public BundledPackageStore(CustomDirectoryBundledPackageSourceBase customDirectorySourceBase, 
            ProgramDirectoryBundledPackageSourceBase programDirectorySourceBase, 
            ConsolidatedPackageBundledPackageSource consolidatedPackageSource, 
            ToolsPackageStore toolsPackageStore,
            IStepPackageSender stepPackageSender)
        {
            this.customDirectorySourceBase = customDirectorySourceBase;
            this.programDirectorySourceBase = programDirectorySourceBase;
            this.consolidatedPackageSource = consolidatedPackageSource;
            this.toolsPackageStore = toolsPackageStore;
            this.stepPackageSender = stepPackageSender;
        }

        /// <summary>
        /// The custom directory is keyed by the flavour's Id. If that directory is not configured
        /// or has no match, version stays null and the consolidated package index supplies it. If
        /// neither source yields a value an exception is thrown, so callers never receive null.
        /// </summary>
        public string GetVersion(CalamariFlavour calamari)
        {
            string? version = null;
            if (customDirectorySourceBase.IsConfigured)
            {
                customDirectorySourceBase.TryGetVersion(calamari.Id, out version);
            }

            version ??= consolidatedPackageSource.GetVersion(calamari);

            return version ?? throw new Exception("Bundled Calamari not found");
        }

        /// <summary>
        /// Results are concatenated without removing duplicates, so a package present in both the
        /// custom directory and the consolidated package is listed twice, with the custom entries
        /// first.
        /// </summary>
        public List<AvailablePackageVersion> GetCalamariPackageVersions()
        {
            var toReturn = new List<AvailablePackageVersion>();

            if (customDirectorySourceBase.IsConfigured)
            {
                var customDirectoryPackages = customDirectorySourceBase.GetPackageVersions();
                toReturn.AddRange(customDirectoryPackages);
            }

            var consolidatedPackagePackages = consolidatedPackageSource.GetPackageVersions();
            toReturn.AddRange(consolidatedPackagePackages);

            return toReturn;
        }

        public string? GetVersion(DeploymentToolPackage package)
        {
            // first look for a NuGet package with the correct packageId and return that version (if it exists)
            string? version = null;
            if (customDirectorySourceBase.IsConfigured)
            {
                customDirectorySourceBase.TryGetVersion(package.Id, out version);
            }

            // if not found, and the step package tool matches, use the StepPackageDeploymentTool version
            if (version is null && !programDirectorySourceBase.TryGetVersion(package.Id, out version) && !toolsPackageStore.TryGetLatestVersion(package.Id, out version))
            {
                if (package.Tool is StepPackageDeploymentTool t)
                {
                    version = t.Version;
                }
            }

            return version;
        }

        /// <summary>
        /// Uses the same custom-first concatenation as GetCalamariPackageVersions, but over the
        /// three deployment tool sources. The consolidated package and the step package sender are
        /// not included.
        /// </summary>
        public List<AvailablePackageVersion> GetToolPackageVersions()
        {
            var toReturn = new List<AvailablePackageVersion>();
            
            if (customDirectorySourceBase.IsConfigured)
            {
                var customDirectoryPackages = customDirectorySourceBase.GetPackageVersions();
                toReturn.AddRange(customDirectoryPackages);
            }
            
            var programDirectoryPackages = programDirectorySourceBase.GetPackageVersions();
            toReturn.AddRange(programDirectoryPackages);

            var toolsDirectoryPackages = toolsPackageStore.GetPackageVersions();
            toReturn.AddRange(toolsDirectoryPackages);
            
            return toReturn;
        }
        
        public Stream OpenPackageStream(IDeploymentPackageVersion deploymentPackageVersion, ITaskLog taskLog, CompressionType compressionType = CompressionType.Zip)
        {
            var packageId = deploymentPackageVersion.PackageId;

            // Any version that is not a CalamariPackageVersion is treated as a deployment tool
            // package.
            if (deploymentPackageVersion is not CalamariPackageVersion calamariPackageVersion)
            {
                return OpenDeploymentToolPackageStream(deploymentPackageVersion, compressionType, taskLog);
            }

            return OpenCalamariPackageStream(packageId, calamariPackageVersion, compressionType, taskLog);
        }

        private Stream OpenDeploymentToolPackageStream(IDeploymentPackageVersion deploymentPackageVersion,
            CompressionType compressionType,
            ITaskLog taskLog)
        {
            // The activity is disposed when the method returns, so the span covers locating and
            // opening the stream but not the caller's later reading of it.
            using var activity = ActivitySources.Default.StartActivity("BundledPackageStore.OpenDeploymentToolPackageStream", ActivityKind.Internal);
            activity?.AddTag("octopus.package.package_id", deploymentPackageVersion.PackageId);
            activity?.AddTag("octopus.package.tool_id", deploymentPackageVersion.ToolId);
            activity?.AddTag("octopus.package.version", deploymentPackageVersion.Version);
            //This is a deployment tool package
            if (customDirectorySourceBase.IsConfigured && customDirectorySourceBase.TryOpenPackageStream(deploymentPackageVersion.PackageId, compressionType, taskLog, out var stream))
            {
                return stream;
            }
            
            // Reached when the custom directory is unconfigured or does not hold the id. The
            // remaining sources are tried in order and the first stream opened wins; the tools
            // store and the step package sender receive the whole version object rather than just
            // the id.
            if (programDirectorySourceBase.TryOpenPackageStream(deploymentPackageVersion.PackageId, compressionType, taskLog, out stream))
            {
                return stream;
            }
            
            if (toolsPackageStore.TryOpenPackageStream(deploymentPackageVersion, compressionType, taskLog, out stream))
            {
                return stream;
            }
            
            if (stepPackageSender.TryGetPackageStreamToSendToTarget(deploymentPackageVersion, compressionType, taskLog, out stream))
            {
                return stream;
            }

            // Thrown only after every source has declined, naming the package id.
            throw new Exception(deploymentPackageVersion.PackageId + " not found.");
        }

        private Stream OpenCalamariPackageStream(string packageId, CalamariPackageVersion version, CompressionType compressionType, ITaskLog taskLog)
        {
            using var activity = ActivitySources.Default.StartActivity("BundledPackageStore.OpenCalamariPackageStream", ActivityKind.Internal);
            activity?.AddTag("octopus.package.package_id", version.PackageId);
            activity?.AddTag("octopus.package.tool_id", version.ToolId);
            activity?.AddTag("octopus.package.version", version.Version);
            // Within a configured custom directory the full package id is tried first and then the
            // flavour's Id. This lets a directory supply one package per flavour instead of one
            // per specific package id.
            if (customDirectorySourceBase.IsConfigured)
            {
                if (customDirectorySourceBase.TryOpenPackageStream(packageId, compressionType, taskLog, out var stream))
                {
                    return stream;
                }
                
                if(customDirectorySourceBase.TryOpenPackageStream(version.Package.Flavour.Id, compressionType, taskLog, out stream))
                {
                    return stream;
                }
            }

            // The fallback builds the archive from the consolidated package through the on-disk
            // cache, so repeated requests for the same id, version and compression reuse one file.
            return consolidatedPackageSource.OpenPackageStream(version.Package, compressionType, taskLog);
        }
    }
}
