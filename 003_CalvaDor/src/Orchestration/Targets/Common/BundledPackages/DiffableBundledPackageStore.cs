/*
 * Supplies a bundled package for transfer, sending an Octodiff delta in place of the full package
 * when one can be built and is small enough. GetStream opens the full package from the wrapped
 * IBundledPackageStore. If the diff feature toggle is on and a previous acquisition is known,
 * GetStream asks GetDiff to build a delta into a temporary file against that acquisition's
 * signature. GetDiff disposes the full stream only when it hands back a delta. Otherwise GetStream
 * rewinds or reopens the full stream, because building the delta has already read it, and the
 * returned flag tells the caller which of the two it got.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octodiff.Core;
using Octodiff.Diagnostics;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using Octopus.Shared.Util;
using Activity = System.Diagnostics.Activity;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages;

public class DiffableBundledPackageStore : IDiffableBundledPackageStore
{
    /// <summary>
    /// Source of the full package stream, opened first and opened a second time for the fallback
    /// when the first stream cannot be rewound.
    /// </summary>
    private IBundledPackageStore bundledPackageStore;
    /// <summary>
    /// Used only to open the temporary delta file for writing.
    /// </summary>
    private IOctopusFileSystem fileSystem;
    /// <summary>
    /// Awaited on every GetStream call; when it reports disabled, no delta is attempted.
    /// </summary>
    private OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;

    public DiffableBundledPackageStore(IBundledPackageStore bundledPackageStore, IOctopusFileSystem fileSystem, OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
    {
        this.bundledPackageStore = bundledPackageStore;
        this.fileSystem = fileSystem;
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
    }

    /// <summary>
    /// The caller owns and must dispose the returned stream; when includesDiff is true the stream
    /// holds an Octodiff delta against the previously acquired package's signature, not the package
    /// itself.
    /// </summary>
    public async Task<(Stream stream, bool includesDiff)> GetStream(IDeploymentPackageVersion packageVersion,
                                                                    IBootstrapperScriptGenerator bootstrapperScriptGenerator,
                                                                    PreviouslyAcquiredPackageVersion? previouslyAcquiredPackage,
                                                                    ITaskLog taskLog,
                                                                    CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity($"{nameof(DiffableBundledPackageStore)}.{nameof(GetStream)}", ActivityKind.Internal);

        // Opened before the toggle check because the same stream is returned unchanged whenever
        // diffing is skipped.
        var originalStream = bundledPackageStore.OpenPackageStream(packageVersion, taskLog, bootstrapperScriptGenerator.ToolExtractionStrategy.ToolCompressionType);

        // Diffing got introduced after bundle tooling updates, so it is possible that even after the tool has been marked for updates, the
        // previouslyAcquiredPackage can be null.
        if (!await octoDiffToolingFeatureToggle.IsEnabled(cancellationToken) || previouslyAcquiredPackage == null)
            return (originalStream, false);

        try
        {
            // Any exception while diffing, including a stream whose Length cannot be read, is
            // logged at verbose level and falls through to sending the full package.
            var diffStream = await GetDiff(previouslyAcquiredPackage, taskLog, originalStream, activity, cancellationToken);
            if (diffStream != null)
                return (diffStream, true);
        }
        catch (Exception ex)
        {
            taskLog.Verbose($"Unable to calculate diff so transferring the full package.\r\nError: {ex.Message}");
        }

        // Reached when GetDiff returned null or threw; BuildDelta may already have read the stream
        // to its end, so it must be rewound or reopened before it is sent.
        originalStream = await ReLoadOriginalStream(originalStream,
                                                    packageVersion,
                                                    bootstrapperScriptGenerator,
                                                    taskLog,
                                                    cancellationToken);

        return (originalStream, false);
    }

    /// <summary>
    /// Returns a stream positioned at the start of the full package: a seekable stream is rewound
    /// in place, otherwise it is disposed and a fresh one is opened from the store with the same
    /// compression type.
    /// </summary>
    async Task<Stream> ReLoadOriginalStream(Stream originalStream, IDeploymentPackageVersion packageVersion, IBootstrapperScriptGenerator bootstrapperScriptGenerator, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        if (originalStream.CanSeek)
        {
            originalStream.Seek(0, SeekOrigin.Begin);
            return originalStream;
        }

        await originalStream.DisposeAsync();
        return bundledPackageStore.OpenPackageStream(packageVersion, taskLog, bootstrapperScriptGenerator.ToolExtractionStrategy.ToolCompressionType);
    }

    /// <summary>
    ///     Calculate the diff between the originalStream and the signature contained within previouslyAcquiredPackageVersion
    /// </summary>
    /// <param name="previouslyAcquiredPackageVersion">The <see cref="PreviouslyAcquiredPackageVersion" /> instance</param>
    /// <param name="taskLog">The <see cref="ITaskLog" /> instance</param>
    /// <param name="originalStream">The original file stream</param>
    /// <param name="activity">The <see cref="Activity" /> instance</param>
    /// <param name="cancellationToken">The cancellationToken</param>
    /// <returns>Will return the stream of the delta if the diff should be transferred, otherwise it will return null.</returns>
    async Task<Stream?> GetDiff(PreviouslyAcquiredPackageVersion previouslyAcquiredPackageVersion, ITaskLog taskLog, Stream originalStream, Activity? activity, CancellationToken cancellationToken)
    {
        // GetTempFileName creates an empty file, which is why the delta file can later be opened
        // with FileMode.Open.
        var deltaTempFile = Path.GetTempFileName();
        // Set only once the delta stream owns the temporary file; until then the finally block
        // deletes the file, so each null return and each exception leaves no file behind.
        var deltaReturned = false;
        try
        {
            var signature = previouslyAcquiredPackageVersion.OctoSignature;

            taskLog.Verbose("Calculating delta");
            var deltaBuilder = new DeltaBuilder();
            // The stored signature bytes are read through a memory stream that is disposed as soon
            // as the delta has been written.
            using (var memoryStream = new MemoryStream(signature))
            {
                var createDeltaStubFile = fileSystem.OpenFile(
                    filename: deltaTempFile,
                    mode: FileMode.Open,
                    access: FileAccess.ReadWrite,
                    share: FileShare.Read);
                try
                {
                    // Reads originalStream from its current position against the signature and
                    // writes binary delta operations to the temporary file, with copy operations
                    // passed through the aggregating decorator.
                    deltaBuilder.BuildDelta(originalStream,
                                            new SignatureReader(memoryStream, new NullProgressReporter()),
                                            new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(createDeltaStubFile)));
                }
                finally
                {
                    // Disposing here closes the file before its size is read below.
                    if (createDeltaStubFile != null)
                        await createDeltaStubFile.DisposeAsync();
                }
            }

            // Length needs a seekable stream; a stream that cannot report it throws here and the
            // caller falls back to the full package.
            var originalStreamSize = originalStream.Length;
            var deltaFileSize = new FileInfo(deltaTempFile).Length;
            // Delta size as a fraction of the full size, e.g. 30,000 / 100,000 = 0.3; the ratio is
            // also recorded on the tracing activity.
            var deltaCompressionSamebytesMatchRatio = (double)deltaFileSize / originalStreamSize;
            activity?.SetTag("octopus.parameter.tooldiff", deltaCompressionSamebytesMatchRatio);

            // A ratio above 0.75 discards the delta: 80,000 bytes against 100,000 (0.8) returns
            // null, while 75,000 (exactly 0.75) is still sent.
            if (deltaCompressionSamebytesMatchRatio > 0.75)
            {
                taskLog.Verbose($"The delta file ({deltaFileSize:n0} bytes) is more than 95% the size of the original file ({originalStreamSize:n0} bytes) so delta will not be used.");
                return null;
            }

            taskLog.Verbose($"The delta file ({deltaFileSize:n0} bytes) is {deltaCompressionSamebytesMatchRatio:p2} the size of the original file ({originalStreamSize:n0} bytes), transferring delta...");

            // The delta stream is opened with DeleteOnClose so the temporary file is removed once it has been sent.
            var deltaStream = new FileStream(deltaTempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            // DeleteOnClose on the delta stream now removes the file, so the finally block must
            // not delete it.
            deltaReturned = true;

            // The full stream is no longer needed once the delta is returned, so it is released
            // here and not by the caller.
            await originalStream.DisposeAsync();
            return deltaStream;
        }
        finally
        {
            if (!deltaReturned)
                File.Delete(deltaTempFile);
        }
    }
}
