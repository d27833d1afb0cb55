/*
 * Registers every acquired step package that is compatible and not yet indexed. It takes the
 * acquired identifiers and checks their compatibility. The checker fetches metadata through a
 * callback that shares a cache for the duration of one call. Packages without a result go to the
 * incompatibility handler. Packages with a failed result are only logged. The remaining packages
 * enter the registry index, and only newly indexed ones are loaded and processed one by one.
 */
using Octopus.Core.StepPackages.Compatibility;
using Octopus.Core.StepPackages.Repository;
using Octopus.Data;
using Serilog;

namespace Octopus.Core.StepPackages;

public class StepPackageRegistrar(
    StepPackageRegistryIndex registryIndex,
    IStepPackageRegistry registry,
    IIndexableReadOnlyStepPackageRepository repository,
    IStepPackageProcessor processor,
    IStepPackageCompatibilityChecker compatibilityChecker,
    IIncompatibleStepPackagesHandler incompatibleStepPackagesHandler,
    ILogger systemLog)
    : IStepPackageRegistrar
{
    readonly ILogger logger = systemLog;

    public async Task RegisterStepPackages(CancellationToken cancellationToken)
    {
        // Scoped to a single registration run, so repeated metadata requests from the checker
        // reach the repository once per identifier.
        var metadataCache = new Dictionary<StepPackageIdentifier, IStepPackageMetadata>();

        logger.Information("Registering acquired step packages.");

        var acquiredStepPackages =
            await repository.GetIdentifiersOfAllAcquiredStepPackages(cancellationToken);
        var compatibilityCheckResults = await compatibilityChecker.CheckPackages(
            acquiredStepPackages,
            (ids, ct) => GetMetadata(ids, metadataCache, ct),
            cancellationToken);

        var packagesToProcess = new List<StepPackageIdentifier>();
        foreach (var package in acquiredStepPackages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A package missing from the results is treated as incompatible and passed to the
            // handler.
            if (!compatibilityCheckResults.TryGetValue(package, out var compatibilityCheckResult))
            {
                logger.Warning(
                    "Could not determine compatibility of step package {StepPackageIdentifier}, treating package as incompatible", package);
                await incompatibleStepPackagesHandler.ProcessIncompatible(package, cancellationToken);
                continue;
            }

            // Unlike a missing result, a failed result is only logged and never reaches the
            // incompatibility handler.
            if (compatibilityCheckResult is IFailureResult failureResult)
            {
                logger.Warning("Not registering incompatible step package {StepPackageIdentifier}: {StepPackageIncompatibilityReason}",
                    package, failureResult.ErrorString);
                continue;
            }

            // TryAdd returns false for identifiers already in the index, so a second run does not
            // process the same package again.
            if (registryIndex.TryAdd(package)) packagesToProcess.Add(package);
        }
        
        var stepPackages = await registry.GetStepPackages(packagesToProcess, cancellationToken);

        foreach (var (identifier, stepPackage) in stepPackages)
        {
            // A queued package that the registry cannot load is skipped with a warning.
            if (stepPackage == null)
            {
                logger.Warning("Step Package with identifier {Identifier} could not be found", identifier);
                continue;
            }

            await ProcessPackage(identifier, stepPackage, cancellationToken);
        }

        // The count covers every newly indexed package, including ones not found or whose
        // processing failed.
        logger.Information("{PackageRegistrationCount} packages registered.", packagesToProcess.Count);
    }

    async Task ProcessPackage(StepPackageIdentifier identifier, IStepPackage package, CancellationToken cancellationToken)
    {
        // Catching here lets a failure in one package's processing leave the remaining packages to
        // be registered.
        try
        {
            logger.Information("Registering step package {StepPackageIdentifier}", identifier);
            await processor.Process(package, cancellationToken);
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to process Step Package with identifier {Identifier}", identifier);
        }
    }

    /// <summary>
    /// Serves cached metadata first and fetches all the rest in one repository call. For example,
    /// with {A, B} requested and A cached, only B is fetched. Each fetched result is keyed by the
    /// identifier derived from the returned metadata. Identifiers for which the repository returns
    /// nothing are simply absent from the results.
    /// </summary>
    async Task<IReadOnlyList<StepPackageMetadataResult>> GetMetadata(IReadOnlyCollection<StepPackageIdentifier> identifiers, Dictionary<StepPackageIdentifier, IStepPackageMetadata> cache, CancellationToken cancellationToken)
    {
        var results = new List<StepPackageMetadataResult>();
        var missing = new List<StepPackageIdentifier>();
        foreach (var identifier in identifiers)
        {
            if (cache.TryGetValue(identifier, out var cached))
            {
                results.Add(new StepPackageMetadataResult(identifier, Result<IStepPackageMetadata>.Success(cached)));
                continue;
            }

            missing.Add(identifier);
        }

        if (missing.Count == 0)
        {
            return results;
        }

        var metadataFromRepository = await repository.GetStepPackageMetadata(missing, cancellationToken);
        foreach (var metadata in metadataFromRepository)
        {
            var identifier = metadata.GetStepPackageIdentifier();
            cache.Add(identifier, metadata);
            results.Add(new StepPackageMetadataResult(identifier, Result<IStepPackageMetadata>.Success(metadata)));
        }

        return results;
    }
}

/// <summary>
/// Pairs a package identifier with its loaded step package, which is null when none was found.
/// </summary>
public record GetStepPackageResult(StepPackageIdentifier Identifier, IStepPackage? StepPackage);
