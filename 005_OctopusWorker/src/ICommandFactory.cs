/*
 * Declares the factory for every StartScriptCommand the worker sends through
 * ITentacleFacade.ExecuteCommand, with one method per operation: health checks, package download
 * or lookup, delta application, Calamari extraction, deployments and retention cleanup.
 */
using System.IO;
using Octopus.Client.Model;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Variables;
using Octostache;

namespace Octopus.Worker
{
    public interface ICommandFactory
    {
        StartScriptCommand HealthCheck();
        /// <summary>
        /// When omitted, feed credentials default to empty strings and the cache policy defaults to
        /// UseLocalAndBuiltInFeeds.
        /// </summary>
        StartScriptCommand DownloadPackage(string packageId, string packageVersion, string feedId, string feedUri, string feedUsername = "", string feedPassword = "", PackageCachePolicy packageCachePolicy = PackageCachePolicy.UseLocalAndBuiltInFeeds);
        StartScriptCommand RunScript(string script, ScriptSyntax syntax, VariableDictionary variables);
        StartScriptCommand ExtractCalamariPackage(Stream calamariPackageFile);
        StartScriptCommand DeployPackage(StagedPackage stagedPackage, VariableDictionary variables);
        StartScriptCommand DeployAzureWebApp(StagedPackage stagedPackage, VariableDictionary variables);
        StartScriptCommand DeployAzureCloudService(StagedPackage stagedPackage, VariableDictionary variables);
        StartScriptCommand Clean(string retentionPolicySet, RetentionUnit unit, int quantity);
        /// <summary>
        /// PackageUploadMediator passes the agent's path of the delta base and a newFileName of the
        /// form id.version.nupkg.
        /// </summary>
        StartScriptCommand ApplyDelta(StoredPackage nearestLocalPackage, Stream packageDeltaFile, string fullPathOnRemoteMachine, string deltaFileName, string newFileName);
        StartScriptCommand FindPackage(string packageId, string packageVersion, string packageHash);
    }
}
