/*
 * Answers which step package identifiers are known. It checks membership, resolves a specific
 * version or the latest, and finds the latest overall or for each major version. It also opens a
 * package's zip as a stream or loads several packages at once.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackageRegistry
    {
        bool Contains(StepPackageIdentifier identifier);
        StepPackageIdentifier GetSpecificVersionOrLatest(string packageId, string? version);
        StepPackageIdentifier GetLatest(string packageId);
        StepPackageIdentifier GetLatestForMajorVersion(string packageId, int majorVersion);
        IEnumerable<StepPackageIdentifier> GetLatestForAllMajorVersions(string packageId);

        // For reading the static zip of a package
        Task<Stream> GetStream(StepPackageIdentifier identifier, CancellationToken cancellationToken);

        Task<IReadOnlyList<GetStepPackageResult>> GetStepPackages(IEnumerable<StepPackageIdentifier> identifiers, CancellationToken cancellationToken);
    }
}
