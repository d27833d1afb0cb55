/*
 * Synchronously checks packages for deprecation and returns IResults keyed by package identifier.
 */
using Octopus.Data;
using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages.Compatibility;

public interface IStepPackageDeprecatedCheck
{
    IDictionary<StepPackageIdentifier, IResult> CheckPackages(IReadOnlyCollection<StepPackageIdentifier> stepPackages);
}
