/*
 * Finds, for each deployment, the release from which lead time is measured. Releases are sorted by
 * assembly time. The finder remembers the highest deployed release accepted so far and its index,
 * so results depend on call order, and each scan starts after that index.
 * GetReleaseToCalculateFrom returns null for unknown releases, or for ones not above the
 * remembered release. Otherwise it picks the earliest-assembled release no higher than the
 * deployed one and assembled before completion, then may move the pointer. GetNextRelease offers
 * the lowest-version release that is both newer and higher than the remembered one.
 */
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Insights.Calculators;

public class LeadTimeReleaseFinder
{
    readonly IReadOnlyList<InsightsRelease> orderedReleases;
    readonly IReadOnlyDictionary<ReleaseId, InsightsRelease> releasesLookup;
    /// <summary>
    /// Both fields are null until the first release is accepted and are always set together by
    /// MovePointerTo.
    /// </summary>
    int? highestSuccessfullyDeployedReleaseSoFarIndex;
    InsightsRelease? highestSuccessfullyDeployedReleaseSoFar;

    public LeadTimeReleaseFinder(IEnumerable<InsightsRelease> releases)
    {
        orderedReleases = releases.OrderBy(r => r.Assembled).ToArray();
        // ToDictionary throws if two releases share an id.
        releasesLookup = orderedReleases.ToDictionary(r => r.Id);
    }

    public InsightsRelease? GetReleaseToCalculateFrom(ReleaseId deploymentReleaseId, InsightsDeployment deployment)
    {
        if (!releasesLookup.TryGetValue(deploymentReleaseId, out var deploymentRelease))
            return null;

        // No point scanning for a lead time release if we already know the release for us to calculate lead time from is higher than the deployed release.
        if (highestSuccessfullyDeployedReleaseSoFar is not null && deploymentRelease <= highestSuccessfullyDeployedReleaseSoFar)
            return null;

        var candidateReleaseSoFar = FindReleaseToCalculateFrom(deployment.CompletedTime, deploymentRelease);

        // When the deployed release compares higher but was assembled earlier than the remembered
        // one, the pointer stays put, while the candidate is still returned.
        var movingNewHighestSuccessfullyDeployedReleaseStillNotFoundTheUpdatedHighest = highestSuccessfullyDeployedReleaseSoFar is not null && deploymentRelease.Assembled < highestSuccessfullyDeployedReleaseSoFar.Assembled;

        if (!movingNewHighestSuccessfullyDeployedReleaseStillNotFoundTheUpdatedHighest)
        {
            // Searches by reference from the remembered index rather than from zero; .Value throws
            // if the release is not found from there on.
            var indexOfDeploymentRelease = FastIndexOf(deploymentRelease, highestSuccessfullyDeployedReleaseSoFarIndex ?? 0)!.Value;
            MovePointerTo(deploymentRelease, indexOfDeploymentRelease);
        }

        return candidateReleaseSoFar;
    }

    public InsightsRelease? GetNextRelease()
    {
        // With nothing remembered, both filters pass every release, so the lowest version overall
        // is returned; MinBy gives null when nothing is left.
        var mustBeNewerThan = highestSuccessfullyDeployedReleaseSoFar?.Assembled;
        var mustBeHigherThan = highestSuccessfullyDeployedReleaseSoFar;

        return orderedReleases
            .Where(r => mustBeNewerThan == null || r.Assembled > mustBeNewerThan)
            .Where(r => mustBeHigherThan == null || r > mustBeHigherThan)
            .MinBy(r => r.Version);
    }

    // Finds the earliest assembled release, assembled before the deployment completed, whose version is not higher than the deployed release.
    InsightsRelease? FindReleaseToCalculateFrom(Instant completedTime, InsightsRelease deploymentRelease)
    {
        var currentReleaseBeingCalculated = deploymentRelease;

        // A null index plus 1 stays null, so the scan starts at 0; it stops at the first release
        // assembled at or after completion, relying on the assembly-time order.
        for (var i = highestSuccessfullyDeployedReleaseSoFarIndex + 1 ?? 0; i < orderedReleases.Count && orderedReleases[i].Assembled < completedTime; i++)
        {
            var candidateRelease = orderedReleases[i];

            // Starts from the deployed release itself, so the result is never null and stays the
            // deployed release when no earlier-assembled, no-higher release qualifies.
            if (candidateRelease <= deploymentRelease && currentReleaseBeingCalculated.Assembled > candidateRelease.Assembled)
                currentReleaseBeingCalculated = candidateRelease;
        }

        return currentReleaseBeingCalculated;
    }

    void MovePointerTo(InsightsRelease deploymentRelease, int indexOfRelease)
    {
        highestSuccessfullyDeployedReleaseSoFar = deploymentRelease;
        highestSuccessfullyDeployedReleaseSoFarIndex = indexOfRelease;
    }

    int? FastIndexOf(InsightsRelease release, int startIndex)
    {
        for (var i = startIndex; i < orderedReleases.Count; i++)
        {
            // Reference equality is used, so only the same instance from the list matches.
            if (ReferenceEquals(orderedReleases[i], release))
                return i;
        }

        return null;
    }
}
