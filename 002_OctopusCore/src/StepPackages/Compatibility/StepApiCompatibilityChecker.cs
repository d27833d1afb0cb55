using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Versioning;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.StepPackages.Compatibility;

/// <summary>
/// A package is compatible only when every API surface it declares has an accepted range here and
/// its version falls inside that range.
/// </summary>
public class StepApiCompatibilityChecker : IStepApiCompatibilityChecker
{
    readonly IDictionary<string, SemanticVersionRange> supportedApiVersionRanges;

    public StepApiCompatibilityChecker()
        : this(ServerSupportedApiVersionRanges)
    {
    }

    public StepApiCompatibilityChecker(IDictionary<string, SemanticVersionRange> supportedApiVersionRanges)
    {
        this.supportedApiVersionRanges = supportedApiVersionRanges;
    }

    public bool IsCompatible(IDictionary<string, IVersion> packageApiVersions)
    {
        // All returns true for an empty dictionary, so a package declaring no API versions is
        // compatible, while a surface name with no range makes it incompatible.
        return packageApiVersions.All(pair =>
        {
            var (name, version) = pair;
            // Example: UI 1.2.0 is accepted by [1.2,5.2), but UI 5.2.0 is refused because the
            // upper bound is exclusive.
            return supportedApiVersionRanges.TryGetValue(name, out var range) && range.Satisfies(SemVerFactory.Parse(version.OriginalString ?? ""), VersionComparison.VersionRelease);
        });
    }

    /// <summary>
    /// Default semantic versions of each API surface area used by Step Packages, keyed by the name of the API surface area.
    /// </summary>
    public static readonly Dictionary<string, IVersion> DefaultPackageApiVersions = new(StringComparer.OrdinalIgnoreCase)
    {
        { "API", SemVerFactory.Parse("1.1.6") },
        { "UI", SemVerFactory.Parse("1.2.0") },
        { "Migration", SemVerFactory.Parse("1.0.4") },
        { "Validation", SemVerFactory.Parse("1.0.4") },
        { "InputSchema", SemVerFactory.Parse("1.0.4") },
        { "Execution", SemVerFactory.Parse("1.0.4") },
    };

    /// <summary>
    /// Version ranges accepted for each API surface area of a Step Package. They are used to determine whether
    /// a Step Package is compatible.
    /// </summary>
    static readonly Dictionary<string, SemanticVersionRange> ServerSupportedApiVersionRanges = new(StringComparer.OrdinalIgnoreCase)
    {
        { "API", SemanticVersionRange.Parse("[1.1,4.2)") },
        { "UI", SemanticVersionRange.Parse("[1.2,5.2)") },
        { "Migration", SemanticVersionRange.Parse("[1.0,4.1)") },
        { "Validation", SemanticVersionRange.Parse("[1.0,3.1)") },
        { "InputSchema", SemanticVersionRange.Parse("[1.0,4.2)") },
        { "Execution", SemanticVersionRange.Parse("[1.0,4.1)") },
    };
}
