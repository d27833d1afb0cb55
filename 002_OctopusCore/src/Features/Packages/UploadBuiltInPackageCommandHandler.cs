/*
 * Handles an upload to the built-in feed: it rejects empty files and bad names, copies the upload
 * to a temporary file, and processes it with the chosen overwrite mode. It then builds the
 * response from the stored package, the feed id and whether the package was added. Each stage runs
 * inside a timed log operation. Known file problems become domain errors for the caller, and other
 * failures are logged as errors before being rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Features.Packages.PackageProcessing;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Packages;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Features.Packages;

internal class UploadBuiltInPackageCommandHandler : IHandleCommand<UploadBuiltInPackageCommand, UploadBuiltInPackageResponse>
{
    readonly ILogger logger;

    readonly BuiltInPackageProcessor packageProcessor;
    readonly TemporaryPackageFileProvider temporaryPackageFileProvider;
    readonly ICreatePackageResourceFromPackage packageResourceCreator;
    readonly IBuiltInPackageRepository builtInPackageRepository;

    public UploadBuiltInPackageCommandHandler(ILogger logger,
        IBuiltInPackageRepository builtInPackageRepository,
        BuiltInPackageProcessor packageProcessor,
        TemporaryPackageFileProvider temporaryPackageFileProvider,
        ICreatePackageResourceFromPackage packageResourceCreator)
    {
        this.logger = logger;
        this.builtInPackageRepository = builtInPackageRepository;
        this.packageProcessor = packageProcessor;
        this.temporaryPackageFileProvider = temporaryPackageFileProvider;
        this.packageResourceCreator = packageResourceCreator;
    }

    public async Task<UploadBuiltInPackageResponse> Handle(UploadBuiltInPackageCommand command, CancellationToken cancellationToken)
    {
        // The operation is completed only on success; failure paths abandon it either inside the
        // inner handlers or in the outer catch.
        using var op = logger.BeginTimedOperation("Uploading package");
        try
        {
            var packageFile = command.File;

            if (packageFile.Length == 0)
            {
                op.Abandon(LogEventLevel.Information);
                throw new DomainException("The uploaded package file had length equal to 0. Please upload a non-empty file.");
            }

            // Directory parts of the supplied name are dropped before the name is checked and used
            // for the temporary file.
            var fileName = Path.GetFileName(packageFile.Filename);
            if (!PathSegmentValidator.IsValid(fileName))
                throw new DomainException(
                    $"Package Name '{packageFile.Filename}' contains invalid characters.");

            try
            {
                // The temporary file handle is disposed when this inner try block ends, after
                // processing and response building, whether or not they succeed.
                using var temporaryFileHandle = SaveTemporaryFile(fileName, () => packageFile.OpenStream());
                var (package, packageAdded) =
                    await ProcessPackage(command.SpaceId, GetOverwriteMode(command), temporaryFileHandle.Path,
                        cancellationToken);
                var feed = await builtInPackageRepository.GetFeed(cancellationToken);

                var result = new UploadBuiltInPackageResponse(
                    await packageResourceCreator.CreateBuiltIn(package, command.SpaceId, feed.Id, false, null, false, cancellationToken),
                    packageAdded);
                op.Complete();
                return result;
            }
            catch (FileFormatException ex)
            {
                // A file format failure becomes a grouped message that shows the expected name
                // shape, and the operation is abandoned at Information level with the exception
                // attached.
                op.Abandon(LogEventLevel.Information, ex);
                throw new AggregateDomainException(
                    new[]
                    {
                        "Your package name is formatted incorrectly.",
                        "Please ensure your package name includes a version number, has no spaces"
                        + ", is a supported format, and try again.",
                        "Example: hello-world.1.0.0.zip"
                    },
                    "Your package couldn't be uploaded");
            }
            catch (OctopusPathTooLongException ex)
            {
                op.Abandon(LogEventLevel.Information, ex);
                throw new DomainException("Package Name is too long.");
            }
        }
        catch (Exception ex)
        {
            // Domain exceptions skip the error log, and any other exception is logged along with
            // its message.
            if (ex is not DomainException)
                logger.Error(ex, "An unhandled exception occurred whilst uploading a package: {Message}", ex.Message);

            // The empty-file and inner catch paths have already abandoned the operation, so it is
            // abandoned here only for other failures, such as an invalid file name, at the default
            // level.
            if (!op.IsAbanonded)
                op.Abandon();

            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// An explicit OverwriteMode wins; otherwise the older Replace flag applies (true gives
    /// OverwriteExisting, false gives FailIfExists); with neither set, the result is FailIfExists.
    /// </summary>
    OverwriteMode GetOverwriteMode(UploadBuiltInPackageCommand command)
    {
        if (command.OverwriteMode is not null)
            return command.OverwriteMode.Value;

        // This is for backwards compatibility for when the replace parameter was used
        if (command.Replace is not null)
            return command.Replace.Value
                ? OverwriteMode.OverwriteExisting
                : OverwriteMode.FailIfExists;

        // OverwriteMode is always null by this point, so this returns FailIfExists.
        return command.OverwriteMode ?? OverwriteMode.FailIfExists;
    }

    /// <summary>
    /// The provider receives a stream factory, so the uploaded stream is opened inside it. The
    /// timing completes only if Create returns, and the caller must dispose the returned handle.
    /// </summary>
    TemporaryFileHandle SaveTemporaryFile(string fileName, Func<Stream> getInputStream)
    {
        using var saveTemporaryFileOperation = logger.BeginTimedOperation("Saving temporary package");
        var result = temporaryPackageFileProvider.Create(fileName, getInputStream);
        saveTemporaryFileOperation.Complete();
        return result;
    }

    async Task<BuiltInPackageProcessResult> ProcessPackage(SpaceId spaceId, OverwriteMode overwriteMode,
        string temporaryFilePath, CancellationToken cancellationToken)
    {
        // The timing completes only when processing finishes without throwing; the result supplies
        // the package and whether it was added.
        using var processingUploadedFileOperation = logger.BeginTimedOperation("Processing uploaded file");

        var builtInPackageProcessResult =
            await packageProcessor.Process(spaceId, overwriteMode, temporaryFilePath, cancellationToken);

        processingUploadedFileOperation.Complete();

        return builtInPackageProcessResult;
    }
}
