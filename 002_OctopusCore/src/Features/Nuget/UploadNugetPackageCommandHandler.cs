/*
 * Handles a package upload into the built-in feed. It checks that the file is non-empty and that
 * its name is valid, then copies the upload to a temporary file. It runs the built-in package
 * processor on that file with the chosen overwrite mode and maps the result to a resource tied to
 * the built-in feed's id. Saving and processing each run inside a timed log operation. Known file
 * problems become DomainExceptions, and any other exception is logged and rethrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Nuget.MessageContracts;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Features.Packages.PackageProcessing;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;

namespace Octopus.Core.Features.Nuget;

class UploadNugetPackageCommandHandler : IHandleCommand<UploadNugetPackageCommand, UploadNugetPackageResponse>
{
    readonly ILogger logger;
    readonly BuiltInPackageProcessor packageProcessor;
    readonly TemporaryPackageFileProvider temporaryPackageFileProvider;
    readonly ICreatePackageResourceFromPackage packageResourceCreator;
    readonly IBuiltInPackageRepository builtInPackageRepository;

    public UploadNugetPackageCommandHandler(
        ILogger logger,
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

    public async Task<UploadNugetPackageResponse> Handle(UploadNugetPackageCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var packageFile = command.File;

            // Empty uploads are rejected before anything is written to disk.
            if (packageFile.Length == 0)
            {
                throw new DomainException("The uploaded package file had length equal to 0. Please upload a non-empty file.");
            }

            // Only the last path segment is kept, so "folder/pkg.1.0.0.nupkg" becomes
            // "pkg.1.0.0.nupkg" before validation; the error message still shows the name as
            // uploaded.
            var fileName = Path.GetFileName(packageFile.Filename);
            if (!PathSegmentValidator.IsValid(fileName))
            {
                throw new DomainException($"Package Name '{packageFile.Filename}' contains invalid characters.");
            }

            try
            {
                // The stream is passed as a factory, so the temporary file provider opens it. The
                // handle stays alive through processing and mapping and is disposed once the
                // response is built or an exception leaves the block.
                using (var temporaryPackageFile = SaveTemporaryFile(fileName!, () => packageFile.OpenStream()))
                {
                    var (package, packageAdded) = await ProcessPackage(command.SpaceId, GetOverwriteMode(command), temporaryPackageFile.Path, cancellationToken);
                    var builtInFeed = await builtInPackageRepository.GetFeed(cancellationToken);
                    // The feed id is fetched from the built-in repository on each request, and
                    // packageAdded is passed through unchanged.
                    return new UploadNugetPackageResponse(await packageResourceCreator.CreateBuiltIn(package, command.SpaceId, builtInFeed.Id, false, null, false, cancellationToken), packageAdded);
                }
            }
            catch (FileFormatException)
            {
                // Format and path-length failures both become DomainExceptions, which the outer
                // filter lets through without logging.
                throw new DomainException($"File format exception");
            }
            catch (Infrastructure.OctopusPathTooLongException)
            {
                throw new DomainException($"Package Name is too long.");
            }
        }
        catch (Exception ex) when (ex is not DomainException)
        {
            // The filter excludes DomainException, so validation failures reach the caller
            // unlogged. Anything else is logged with its message and rethrown with its stack trace
            // intact.
            logger.Error(ex, "An unhandled exception occurred whilst uploading a package: {Message}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// An explicit OverwriteMode wins. Otherwise Replace is parsed as a boolean after trailing
    /// slashes are trimmed, so "True/" gives OverwriteExisting and "false" gives FailIfExists; a
    /// null or unparsable Replace falls through.
    /// </summary>
    Model.Packages.OverwriteMode GetOverwriteMode(UploadNugetPackageCommand command)
    {
        if (command.OverwriteMode.HasValue)
        {
            return command.OverwriteMode.Value;
        }
        
        if (bool.TryParse(command.Replace?.TrimEnd('/'), out var overWrite))
        {
            return overWrite ? Model.Packages.OverwriteMode.OverwriteExisting
                : Model.Packages.OverwriteMode.FailIfExists;
        }
        
        // This line is reached only when OverwriteMode is null, so the result is the enum's
        // default value.
        return command.OverwriteMode ?? default;
    }

    /// <summary>
    /// Complete is called only after Create returns, so a failed save disposes the timed operation
    /// without completing it.
    /// </summary>
    TemporaryFileHandle SaveTemporaryFile(string fileName, Func<Stream> getInputStream)
    {
        using var savingTemporaryFileOperation = logger.BeginTimedOperation("Saving temporary package");
        var temporaryFileHandle = temporaryPackageFileProvider.Create(fileName, getInputStream);
        savingTemporaryFileOperation.Complete();
        return temporaryFileHandle;
    }

    /// <summary>
    /// Uses the same timing pattern around the processor call, whose result pairs the package with
    /// whether it was added.
    /// </summary>
    async Task<BuiltInPackageProcessResult> ProcessPackage(SpaceId spaceId, Model.Packages.OverwriteMode overwriteMode, string temporaryFilePath, CancellationToken cancellationToken)
    {
        using var processingUploadedFileOperation = logger.BeginTimedOperation("Processing uploaded file");
        var packageProcessResult = await packageProcessor.Process(spaceId, overwriteMode, temporaryFilePath, cancellationToken);
        processingUploadedFileOperation.Complete();
        return packageProcessResult;
    }
}
