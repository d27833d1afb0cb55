/*
 * Decides compatibility from a package's map of API names to IVersion values.
 */
using Octopus.Core.Extensions;
using Octopus.Versioning;

namespace Octopus.Core.StepPackages.Compatibility;

public interface IStepApiCompatibilityChecker
{
    bool IsCompatible(IDictionary<string, IVersion> packageApiVersions);
}
