/*
 * Resolves package versions from added step or package entries, with a default version. An entry
 * is added as one combined string or as separate step-or-package, reference name and version
 * values.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.Packages
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public interface IPackageVersionResolver
    {
        void Add(string stepNameOrPackageIdAndVersion);
        void Add(string? stepNameOrPackageId, string? packageReferenceName, string? packageVersion);
        void Default(string? packageVersion);
        string? ResolveVersion(string? stepName, string? packageId, string? packageReferenceName);
        string? ResolveVersion(string? stepName, string? packageId);
    }
}
