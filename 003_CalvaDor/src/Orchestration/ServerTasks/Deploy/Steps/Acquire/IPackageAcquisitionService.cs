/*
 * Groups the package operations an acquisition performs: finding an existing package by id,
 * version and hash, downloading from a feed, rebuilding a package from a delta stream, uploading a
 * data stream, and recording that a server task used a package at a path. Each asynchronous
 * operation takes a task log and a cancellation token; RegisterPackageUse completes with no value,
 * and the others return a result type.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Core.Packages;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public interface IPackageAcquisitionService
    {
        Task RegisterPackageUse(string packageId, IVersion version, string packagePath, ServerTaskId serverTaskId, ITaskLog taskLog, CancellationToken cancellationToken);

        Task<FindPackageActionResult> FindPackage(
            string packageId,
            IVersion version,
            string packageHash,
            PackageSearchOptions packageSearchOptions,
            ITaskLog taskLog,
            CancellationToken cancellationToken);

        /// <summary>
        /// The cache policy comes after the cancellation token here rather than in the usual last
        /// position, so pass arguments by name when changing calls.
        /// </summary>
        Task<DownloadedPackageActionResult> DownloadPackage(
            string packageId,
            IVersion version,
            IFeed feed,
            ITaskLog taskLog,
            CancellationToken cancellationToken,
            PackageCachePolicy packageCachePolicy);

        Task<PackageDeltaActionResult> ApplyDelta(
            StoredPackage nearestLocalPackage,
            Stream packageDeltaFile,
            string fullPathOnRemoteMachine,
            string deltaFileName,
            string newFileName,
            ITaskLog taskLog,
            CancellationToken cancellationToken);

        /// <summary>
        /// WithVariables is the only synchronous member and returns nothing; no other method takes
        /// the variable declarations as a parameter.
        /// </summary>
        void WithVariables(IEnumerable<VariableDeclaration> variablesForAddition);
        Task<UploadResult> Upload(string fileName, Halibut.DataStream data, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
