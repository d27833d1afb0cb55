/*
 * Asks getMetadata once for every given package and compares each package's declared API versions
 * with the supported ranges through IStepApiCompatibilityChecker. Output keys come from the
 * metadata results, not from the input list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;

namespace Octopus.Core.StepPackages.Compatibility;

public class StepPackageIsCompatibleWithSupportedApiVersionsCheck
{
    private readonly IStepApiCompatibilityChecker stepApiCompatibilityChecker;

    public StepPackageIsCompatibleWithSupportedApiVersionsCheck(IStepApiCompatibilityChecker stepApiCompatibilityChecker)
    {
        this.stepApiCompatibilityChecker = stepApiCompatibilityChecker;
    }

    public async Task<IDictionary<StepPackageIdentifier, IResult>> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages, Func<IReadOnlyCollection<StepPackageIdentifier>, CancellationToken, Task<IReadOnlyList<StepPackageMetadataResult>>> getMetadata, CancellationToken cancellationToken)
    {
        var results = new Dictionary<StepPackageIdentifier, IResult>();
        var metadata = await getMetadata(stepPackages, cancellationToken);
        // Only results that carry IStepPackageMetadata get an entry. A package whose metadata
        // lookup fails is left out of the returned dictionary entirely, so it is neither passed
        // nor failed here.
        foreach (var (identifier, value) in metadata)
        {
            if (value is ISuccessResult<IStepPackageMetadata> successResult)
            {
                var remoteMetadata = successResult.Value;
                // Compatibility is all-or-nothing across the package's API version map: one
                // unsupported or out-of-range entry fails the package.
                if (stepApiCompatibilityChecker.IsCompatible(remoteMetadata.ApiVersions))
                {
                    results.Add(identifier, Result.Success());
                }
                else
                {
                    results.Add(identifier, Result.Failed("Step package is not compatible with supported Server API versions"));
                }
            }
        }

        return results;
    }
}
