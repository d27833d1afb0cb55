/*
 * Marks listed step packages as deprecated by failing them, and lets every other package through
 * with a success result.
 */
using System.Collections.Generic;
using Octopus.Data;

namespace Octopus.Core.StepPackages.Compatibility;

public class StepPackageDeprecatedCheck : IStepPackageDeprecatedCheck
{
    /// <summary>
    /// Keyed by package id with the default, case-sensitive string comparer. Both entries are
    /// deprecated and have their warning suppressed.
    /// </summary>
    private readonly Dictionary<string, (bool Deprecated, bool Suppress)> deprecatedStepPackages = new()
    {
        { "kustomize", (true, true) },
        { "aws-s3-create-bucket", (true, true) },
    };

    public IDictionary<StepPackageIdentifier, IResult> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages)
    {
        var results = new Dictionary<StepPackageIdentifier, IResult>();
        foreach (var stepPackage in stepPackages)
        {
            // Ids missing from the table, or listed with Deprecated false, fall through to
            // success. Dictionary.Add throws if the same identifier is passed twice.
            if (deprecatedStepPackages.TryGetValue(stepPackage.Id, out var metadata) && metadata.Deprecated)
            {
                results.Add(stepPackage, new DeprecatedStepPackageResult($"{stepPackage.Id} step package is deprecated", metadata.Suppress));
                continue;
            }
            results.Add(stepPackage, Result.Success());
        }

        return results;
    }
}

/// <summary>
/// A failure result that also tells callers whether the deprecation warning should be hidden.
/// </summary>
public class DeprecatedStepPackageResult : FailureResult
{
    public DeprecatedStepPackageResult(string error, bool suppressWarning) : base(error)
    {
        SuppressWarning = suppressWarning;
    }

    public bool SuppressWarning { get; }
}
