/*
 * Checks that StepPackageIdentifier.TryCreate turns a null SemanticVersion into a failure result
 * naming the invalid version.
 */
using Octopus.Core.StepPackages;
using Octopus.Data;
using Octopus.Versioning.Semver;

namespace Octopus.Tests.Core.StepPackages;

public class StepPackageIdentifierTests
{
    [Fact]
    public void TryCreate_with_a_null_version_object_reports_an_invalid_version()
    {
        // The cast gives the null argument the SemanticVersion type for overload resolution.
        var result = StepPackageIdentifier.TryCreate("my-step", (SemanticVersion?)null);

        var failure = Assert.IsAssignableFrom<IFailureResult<StepPackageIdentifier>>(result);
        Assert.Contains("Version is not a valid semantic version", failure.ErrorString);
    }
}
