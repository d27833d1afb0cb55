using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;

namespace Octopus.Core.StepPackages.Compatibility;

public record StepPackageMetadataResult(StepPackageIdentifier Identifier, IResult<IStepPackageMetadata> Result);

public class StepPackageCompatibilityChecker : IStepPackageCompatibilityChecker
{
    private readonly StepPackageIsCompatibleWithSupportedApiVersionsCheck apiVersionsCheck;
    private readonly StepPackageHasCompatibleDependenciesCheck compatibleDependenciesCheck;
    private readonly IStepPackageDeprecatedCheck deprecatedCheck;

    public StepPackageCompatibilityChecker(
        StepPackageIsCompatibleWithSupportedApiVersionsCheck apiVersionsCheck,
        StepPackageHasCompatibleDependenciesCheck compatibleDependenciesCheck,
        IStepPackageDeprecatedCheck deprecatedCheck)
    {
        this.apiVersionsCheck = apiVersionsCheck;
        this.compatibleDependenciesCheck = compatibleDependenciesCheck;
        this.deprecatedCheck = deprecatedCheck;
    }

    /// <summary>
    /// Checks run in order: deprecated, API versions, dependencies. Each later check sees only the
    /// packages that passed the earlier ones, so a rejected package carries only its first failure.
    /// </summary>
    public async Task<IDictionary<StepPackageIdentifier, IResult>> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages, Func<IReadOnlyCollection<StepPackageIdentifier>, CancellationToken, Task<IReadOnlyList<StepPackageMetadataResult>>> getMetadata, CancellationToken cancellationToken)
    {
        var results = new Dictionary<StepPackageIdentifier, IResult>();
        var compatiblePackageIds = new List<StepPackageIdentifier>(stepPackages);

        // Check and remove deprecated step packages
        foreach (var result in deprecatedCheck.CheckPackages(stepPackages))
        {
            // Successes are not recorded here; the dependency check supplies the final result for
            // packages that survive.
            if (result.Value is not IFailureResult) continue;
            results.Add(result.Key, result.Value);
            compatiblePackageIds.Remove(result.Key);
        }

        // Step Packages specify what version of the API surface they are expecting and can fail when
        // this doesn't match the supported API versions. This check detects that.
        foreach (var result in await apiVersionsCheck.CheckPackages(compatiblePackageIds, getMetadata, cancellationToken))
        {
            // A package whose metadata fails to load gets no entry from the API check, so it stays
            // in the list and the dependency check reports that failure.
            if (result.Value is not IFailureResult) continue;
            results.Add(result.Key, result.Value);
            compatiblePackageIds.Remove(result.Key);
        }

        // Package upgrade scenario:
        // Scrutinize the step packages to find incompatible dependencies
        // as an incompatible dependency will prevent the upgrade from succeeding.
        foreach (var result in await compatibleDependenciesCheck.CheckPackages(compatiblePackageIds, getMetadata, cancellationToken))
        {
            // Every result is added, successes included. Keys cannot collide because earlier
            // failures were removed from the list.
            results.Add(result.Key, result.Value);
        }

        return results;
    }
}
