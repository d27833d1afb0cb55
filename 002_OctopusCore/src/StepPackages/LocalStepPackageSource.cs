/*
 * Builds a step package index from the zip files in a folder, which defaults to "steps" beside
 * this assembly. Each zip is opened and its metadata read; files whose metadata fails are logged
 * and skipped. Every readable package becomes a feed item holding its identifier, metadata and
 * file path. A feed item serves that metadata without touching the file again, and loads and
 * caches the zip's bytes the first time its content is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.StepPackages
{
    public class LocalStepPackageSource : ILocalStepPackageSource
    {
        private const string DefaultFolderName = "steps";
        /// <summary>
        /// Computed once per process from the assembly's location on disk.
        /// </summary>
        private static readonly string DefaultFolderPath = Path.Combine(Path.GetDirectoryName(typeof(LocalStepPackageSource).Assembly.FullLocalPath()), DefaultFolderName);
        
        private readonly string folderPath;
        private readonly ILogger logger;
        private readonly IOctopusFileSystem fileSystem;
        private readonly StepPackageMetadataReader metadataReader;

        public LocalStepPackageSource(string? folderPath, StepPackageMetadataReader metadataReader, ILogger logger, IOctopusFileSystem fileSystem)
        {
            // A null folder falls back to the default path, which is how DevStepPackageSource
            // behaves when its variable is unset.
            this.folderPath = folderPath ?? DefaultFolderPath;
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.metadataReader = metadataReader;
        }

        public override string ToString()
        {
            return "Local step package source (" + folderPath + ")";
        }

        public LocalStepPackageSource(StepPackageMetadataReader metadataReader, ILogger logger, IOctopusFileSystem fileSystem) : this(DefaultFolderPath, metadataReader, logger, fileSystem)
        {
        }
        
        public async Task<IResult<IReadOnlyList<IStepPackageFeedItem>>> GetPackageIndex(CancellationToken cancellationToken)
        {
            // Runs before enumeration, so an index of a folder with no zips is simply an empty
            // success.
            fileSystem.EnsureDirectoryExists(folderPath);

            var zipFiles = fileSystem.EnumerateFiles(folderPath, "*.zip");

            var newFileIndex = new List<IStepPackageFeedItem>();

            foreach (var zipFilePath in zipFiles)
            {
                // Cancellation is checked between files and returns a failed result instead of
                // throwing, and packages already read are discarded.
                if (cancellationToken.IsCancellationRequested)
                    return Result<IReadOnlyList<IStepPackageFeedItem>>.Failed("Cancelled loading " + ToString());

                logger.Information("Opening package ({FilePath})", zipFilePath);
                // The stream belongs to this loop iteration and is disposed before the next file
                // opens; FileShare.Read lets other readers open the same zip.
                await using var contentStream = File.Open(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var result = await metadataReader.ReadPackageMetadata(contentStream, cancellationToken);

                // A bad package only drops that file from the index; the loop carries on with the
                // rest.
                if (result is not ISuccessResult<IStepPackageMetadata> metadataRead)
                {
                    // There was a problem reading the step metadata
                    var failureResult = result as IFailureResult;
                    logger.Warning("Ignoring step package {StepPackagePath} without valid metadata: {Error}", zipFilePath, failureResult?.ErrorString);
                    continue;
                }

                var metadata = metadataRead.Value;
                logger.Information("Read metadata for package {PacakgeId} v{Version} ({FilePath})", metadata.Id, metadata.Version, zipFilePath);

                // If there were no errors reading the package, store the package into the new index
                var packageIdentifier = StepPackageIdentifier.Create(metadata.Id, metadata.Version.ToString());
                var packageFeedItem = new StepPackageFeedItem(packageIdentifier, metadata, zipFilePath);
                newFileIndex.Add(packageFeedItem);
            }

            // Succeeds even when every file was skipped, giving an empty list.
            return Result<IReadOnlyList<IStepPackageFeedItem>>.Success(newFileIndex.AsReadOnly());
        }

        /// <summary>
        /// Represents a local (i.e. step packages in the local step package feed) step package
        /// Caches the package contents in memory where an API call desires the contents.
        /// </summary>
        private class StepPackageFeedItem : IStepPackageFeedItem
        {
            private readonly string zipFilePath;
            private readonly IStepPackageMetadata metadata;
            /// <summary>
            /// Null until the first successful read; after that, every call returns this same
            /// array.
            /// </summary>
            private byte[]? content;
            
            public StepPackageFeedItem(StepPackageIdentifier identifier, IStepPackageMetadata metadata, string zipFilePath)
            {
                Identifier = identifier;
                this.metadata = metadata;
                this.zipFilePath = zipFilePath;
            }

            public StepPackageIdentifier Identifier { get; }

            public async Task<IResult<byte[]>> Content(CancellationToken cancellationToken = default)
            {
                // A cached array is returned without touching the file, so later changes to the
                // zip on disk are not seen.
                if (content != null)
                    return Result<byte[]>.Success(content);

                try
                {
                    using var filestream = File.Open(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Allocated before the read; if the read fails, the catch returns a failure
                    // and the field stays null.
                    var buffer = new byte[filestream.Length];
                    await filestream.ReadExactlyAsync(buffer, cancellationToken);
                    content = buffer;

                    return Result<byte[]>.Success(content);
                }
                catch (Exception exception)
                {
                    // Any error, cancellation included, becomes a failed result, and because
                    // content is still null the next call tries the file again.
                    return Result<byte[]>.Failed($"Error loading step package {Identifier} ({zipFilePath}) from local step package source {ToString()}: {exception.Message}");
                }
            }

            public async Task<IResult<IStepPackageMetadata>> Metadata(CancellationToken cancellationToken = default)
            {
                // The metadata was read during indexing, so this completes at once; the await only
                // satisfies the async signature.
                await Task.CompletedTask;
                return Result<IStepPackageMetadata>.Success(metadata);
            }
        }
    }
}
