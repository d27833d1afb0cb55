/*
 * Installs a tool package on the machine running this code by unpacking the package stream
 * in-process, not by sending a script anywhere; because of that, GetToolExtractionScripts always
 * throws. Extract first gets the per-version folder from the bootstrapper generator and unpacks
 * into it. It then hardens the folder's permissions when the local runner uses PowerShell, writes
 * an empty Success.txt marker, deletes sibling version folders and, unless a custom
 * bundled-package directory is configured, removes a legacy Tools subdirectory. Any exception
 * along the way is logged at verbose level and returned as a nonzero exit code instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages.Extraction;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction
{
    public class ExtractLocallyToolExtractionStrategy : IToolExtractionStrategy
    {
        private readonly IGenericPackageExtractor genericPackageExtractor;
        private readonly IHomeConfiguration homeConfiguration;
        private readonly ICustomDirectoryBundledPackage customDirectoryBundledPackage;
        private readonly ILocalScriptRunner localScriptRunner;
        private readonly ServerTaskId taskId;

        public ExtractLocallyToolExtractionStrategy(
            IGenericPackageExtractor genericPackageExtractor,
            IHomeConfiguration homeConfiguration,
            ICustomDirectoryBundledPackage customDirectoryBundledPackage,
            ILocalScriptRunner localScriptRunner,
            ServerTaskId taskId)
        {
            this.genericPackageExtractor = genericPackageExtractor;
            this.homeConfiguration = homeConfiguration;
            this.customDirectoryBundledPackage = customDirectoryBundledPackage;
            this.localScriptRunner = localScriptRunner;
            this.taskId = taskId;
        }

        /// <summary>
        /// The name is the namespace-qualified class name.
        /// </summary>
        public string Name => GetType().FullName;

        /// <summary>
        /// Zip matches the ".nupkg" extractor used in Extract, since a nupkg file is a zip archive.
        /// </summary>
        public CompressionType ToolCompressionType => CompressionType.Zip;

        /// <summary>
        /// This strategy unpacks directly in Extract, so it has no scripts to return.
        /// </summary>
        public ToolExtractionScripts GetToolExtractionScripts(IBootstrapperScriptGenerator bootstrapperScriptGenerator, IDeploymentPackageVersion package, OctoDiffPackageVersion octoDiff, PreviouslyAcquiredPackageVersion prev)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns exit code 0 only when every step below completes; an exception from any step
        /// becomes a nonzero code.
        /// </summary>
        public async Task<ScriptResult> Extract(IExecutionTarget executionTarget, IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory, IBootstrapperScriptGenerator bootstrapperScriptGenerator, IDeploymentPackageVersion package, Stream stream, Action<int> progress, SpaceId spaceId, ServerTaskId serverTaskId, ITaskLog taskLog, ScriptOutputActionHandler scriptOutputActionHandler, OctoDiffPackageVersion octoDiff, PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity(name: $"{nameof(ExtractLocallyToolExtractionStrategy)}.{nameof(Extract)}");
            // The result is a per-version folder whose parent holds the other versions of the same
            // tool, which RemovePreviousVersions depends on.
            var location = bootstrapperScriptGenerator.GetPackageFolder(package, PackageFolderUsage.InliningInScript);
            try
            {
                taskLog.Verbose($"Extracting tool {package.IdAndVersion}");

                var extractor = genericPackageExtractor.GetExtractor(".nupkg");
                await extractor.Install(stream, location, taskLog, false, cancellationToken);

                // This runs before the marker is written, so an exception here leaves the folder
                // without Success.txt.
                await RemoveWritePermissionsFromLocation(executeScriptCommandBuilderFactory, location, taskLog, scriptOutputActionHandler, cancellationToken);

                // File.Create returns an open stream, which is disposed at once so no handle stays
                // on the empty marker file.
                await File.Create(Path.Combine(location, "Success.txt")).DisposeAsync();

                taskLog.Verbose($"Removing previous versions of {package.PackageId}");
                // Deleting siblings only after the marker exists means the new version is complete
                // before any old one is removed.
                RemovePreviousVersions(location);

                // When a custom bundled-package directory is configured, the legacy directory
                // under the home folder is left untouched.
                if (customDirectoryBundledPackage.IsConfigured is false)
                {
                    RemoveToolsThatAreNoLongerUsed();
                }

                return ScriptResult.FromCompletedProcess(0);
            }
            catch (Exception ex)
            {
                // The caller sees only the exit code; the exception details go to the verbose log.
                taskLog.Verbose(ex.PrettyPrint());
                return ScriptResult.FromCompletedProcess(-453);
            }
        }

        /// <summary>
        /// Returns without doing anything unless the local runner's syntax is PowerShell.
        /// </summary>
        private async Task RemoveWritePermissionsFromLocation(IExecuteScriptCommandBuilderFactory executeScriptCommandBuilderFactory, string location, ITaskLog taskLog, ScriptOutputActionHandler scriptOutputActionHandler, CancellationToken cancellationToken)
        {
            if (localScriptRunner.ScriptSyntax != ScriptSyntax.PowerShell)
            {
                return;
            }

            // The activity is only traced when the hardening run takes longer than 10 ms.
            using var traceWhenExceeds = ActivitySources.Default.StartActivity(name: $"{nameof(ExtractLocallyToolExtractionStrategy)}.{nameof(RemoveWritePermissionsFromLocation)}")
                                                        .TraceIfDurationExceeds(TimeSpan.FromMilliseconds(10));

            var executeScriptCommand = executeScriptCommandBuilderFactory.Create()
                                                                         .WithScriptBody(WindowsToolScriptGenerator.GetHardeningScript(location))
                                                                         .WithNoIsolationLevel()
                                                                         .WithNoIsolationMutexTimeout()
                                                                         .WithIsolationMutexName("RunningScript")
                                                                         .Build();
            // The script runs locally under the server's own security context.
            await localScriptRunner.Run(executeScriptCommand, taskLog, scriptOutputActionHandler, cancellationToken, LocalScriptRunner.SecurityContext.CalvaDor);
        }

        /// <summary>
        /// Example: for location ".../Tools/X/2.0.0", every other directory under ".../Tools/X" is
        /// deleted recursively, whatever its name. The comparison is an exact string match against
        /// location.
        /// </summary>
        private static void RemovePreviousVersions(string location)
        {
            // To prevent a pileup of old tool versions, here we clean up the old versions now we're guaranteed to be on a new version
            foreach (var dir in Directory.EnumerateDirectories(Path.GetDirectoryName(location)!).Where(d => d != location))
            {
                // If this throws (for example on a locked file), Extract reports failure even
                // though the marker has already been written.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A null home directory throws, and Extract turns that into a failure result.
        /// </summary>
        void RemoveToolsThatAreNoLongerUsed()
        {
            //we can remove the Calamari directory that was used in the past as it is no longer used
            if (homeConfiguration.ApplicationSpecificHomeDirectory is null)
            {
                throw new InvalidOperationException("ApplicationSpecificHomeDirectory is null");
            }

            var calamariDirectory = Path.Combine(homeConfiguration.ApplicationSpecificHomeDirectory, "Tools", "Calamari");

            // The existence check makes the method a no-op when the directory is already gone.
            if (Directory.Exists(calamariDirectory))
            {
                Directory.Delete(calamariDirectory, true);
            }
        }
    }
}
