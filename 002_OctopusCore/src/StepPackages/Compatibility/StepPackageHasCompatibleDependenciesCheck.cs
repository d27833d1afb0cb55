/*
 * Works out which step packages can stay together. It repeatedly drops packages whose metadata
 * cannot be read or whose dependencies are no longer satisfied by the packages still left.
 * Metadata comes from the caller-supplied getMetadata delegate and is fetched again on each pass.
 * Each removed package keeps the failure that removed it. Packages that survive once a pass
 * removes nothing are marked as successful.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;

namespace Octopus.Core.StepPackages.Compatibility;

public class StepPackageHasCompatibleDependenciesCheck
{
    public async Task<IDictionary<StepPackageIdentifier, IResult>> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages,Func<IReadOnlyCollection<StepPackageIdentifier>, CancellationToken, Task<IReadOnlyList<StepPackageMetadataResult>>> getMetadata, CancellationToken cancellationToken)
    {
        // An empty input returns at once with an empty dictionary, so getMetadata is never called.
        if (stepPackages.Count == 0)
            return new Dictionary<StepPackageIdentifier, IResult>();

        var results = new Dictionary<StepPackageIdentifier, IResult>();
        // Work on a copy of the step package list, pruning incompatible packages on each pass until none are removed
        var compatiblePackageIds = new List<StepPackageIdentifier>(stepPackages);
        int evaluatedCompatiblePackageCount;
        // Removing one package can break another that depended on it, so passes repeat. For
        // example, step S needs target T; if T fails in pass one, S fails in pass two, and pass
        // three removes nothing, which ends the loop.
        do
        {
            evaluatedCompatiblePackageCount = compatiblePackageIds.Count;
            // Only packages still considered compatible are queried, so a removed package is never
            // recorded twice.
            var metadataResults = await getMetadata(compatiblePackageIds, cancellationToken);
            var incompatiblePackageIdsToRemove = new List<StepPackageIdentifier>();
            foreach (var (packageId, metadataResult) in metadataResults)
            {
                if (metadataResult is IFailureResult failureResult)
                {
                    incompatiblePackageIdsToRemove.Add(packageId);
                    results.Add(packageId, failureResult);
                    continue;
                }

                if (metadataResult is ISuccessResult<IStepPackageMetadata> successMetadataResult)
                {
                    // Each package is judged against the whole list as it stood at the start of
                    // this pass, including packages that this same pass may go on to remove.
                    var result = await IsStepPackageCompatible(packageId, successMetadataResult.Value, compatiblePackageIds, getMetadata, cancellationToken);
                    if (result is not IFailureResult) continue;
                    incompatiblePackageIdsToRemove.Add(packageId);
                    results.Add(packageId, result);
                    continue;
                }

                // Any metadata result that is neither a failure nor a success carrying
                // IStepPackageMetadata stops the whole check with an exception.
                throw new InvalidOperationException("Unexpected metadata result");
            }
            // Only keep track of the packages that have been identified as compatible
            compatiblePackageIds.RemoveAll(fi => incompatiblePackageIdsToRemove.Contains(fi));

        } while (evaluatedCompatiblePackageCount != compatiblePackageIds.Count);

        foreach (var packageId in compatiblePackageIds)
        {
            results.Add(packageId, Result.Success());
        }

        return results;
    }

    /// <summary>
    /// Decides one package's compatibility against the given list. A step needs each of its
    /// dependencies present with the same major version. A deployment target needs, for each
    /// dependency, a listed step whose associated target matches its own id and major version.
    /// </summary>
    private static async Task<IResult> IsStepPackageCompatible(
        StepPackageIdentifier identifier,
        IStepPackageMetadata metadata,
        List<StepPackageIdentifier> packageIdentifiers,
        Func<IReadOnlyCollection<StepPackageIdentifier>, CancellationToken, Task<IReadOnlyList<StepPackageMetadataResult>>> getMetadata,
        CancellationToken cancellationToken)
    {
        if (metadata.IsAStep)
        {
            // Made assuming steps are always newer compatible with deployment targets
            foreach (var packageDependency in metadata.Dependencies)
            {
                // For example, a dependency on "T" at 2.4 is met by any listed "T" with major 2,
                // such as 2.0 or 2.9, but not by 3.0.
                if (!packageIdentifiers.Any(p => p.Id == packageDependency.Key && p.Version.Major == packageDependency.Value.Major))
                {
                    return Result.Failed($"A compatible version of dependent package '{packageDependency.Key}' with major version {packageDependency.Value.Major} could not be found");
                }
            }
        }
        else
        {
            // If the step has been upgraded theres no constraint to validate
            if (packageIdentifiers.Any(p => p.Id == identifier.Id && p.Version.Major > identifier.Version.Major))
                return Result.Success();

            foreach (var packageDependency in metadata.Dependencies)
            {
                var dependencyIsCompatible = false;
                // WARNING: We are assuming only 1 version for a given step package older then the latest upgraded version of the deployment target
                var metaDataQuery = packageIdentifiers.Where(p => p.Id == packageDependency.Key).ToList();
                // When no listed package has the dependency's id, this query is empty, the loop
                // below finds nothing, and the dependency fails.
                var dependencyMetadata = await getMetadata(metaDataQuery, cancellationToken);
                foreach (var m in dependencyMetadata)
                {
                    var (_ , result) = m;
                    if (result is not ISuccessResult<IStepPackageMetadata> successResult)
                    {
                        // A single failed metadata lookup among the candidates fails the whole
                        // package, even if another candidate would have matched.
                        return Result.Failed("Could not get step package metadata");
                    }
                    var dependencyMetadataSucceededValue = successResult.Value;
                    // Candidates that are not deployment steps, or whose associated target does
                    // not match, are skipped rather than failed.
                    if (dependencyMetadataSucceededValue is not DeploymentStepMetadata deploymentStepMetadata) continue;
                    if (!IsDependencyAssociatedDeploymentTargetCompatibleWithOriginalStep(deploymentStepMetadata, metadata)) continue;
                    dependencyIsCompatible = true;
                    break;
                }

                if (!dependencyIsCompatible)
                {
                    return Result.Failed($"A compatible version of step '{packageDependency.Key}' referencing deployment target major version {metadata.Version.Major} could not be found");
                }
            }
        }

        return Result.Success();
    }

    private static bool IsDependencyAssociatedDeploymentTargetCompatibleWithOriginalStep(DeploymentStepMetadata dependency, IStepPackageMetadata original)
    {
        var associatedDeploymentTargetIdentifier = dependency.GetAssociatedDeploymentTargetIdentifier();
        // A missing associated target or target version means no match. Otherwise both the id and
        // the major version must equal the original package's, so a step tied to target T 3.1
        // matches T 3.0 but not T 4.0.
        return associatedDeploymentTargetIdentifier != null &&
               associatedDeploymentTargetIdentifier.Version != null &&
               associatedDeploymentTargetIdentifier.Id == original.Id &&
               associatedDeploymentTargetIdentifier.Version.Major == original.Version.Major;
    }
}
