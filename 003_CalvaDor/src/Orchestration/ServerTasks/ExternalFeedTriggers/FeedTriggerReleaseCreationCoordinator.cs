/*
 * Decides whether a feed trigger should create a release, creates it through the release creator,
 * and records the outcome as the trigger's latest execution. CreateRelease first runs
 * TryCreateRelease, which creates a first release when none exists, or otherwise compares
 * discovered package versions with the latest release's selected packages and creates a release
 * only from newer or newly referenced ones. For every result it returns,
 * AddOrUpdateTriggerLatestExecution then loads or builds the trigger's execution document and adds
 * or updates it. Release creation exceptions are logged and become a failure result instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.Bff;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Time;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

class FeedTriggerReleaseCreationCoordinator
{
    readonly IDocumentStore<ProjectTriggerExecution, string> projectTriggerExecutionStore;
    readonly FeedTriggerReleaseCreator releaseCreator;
    readonly IClock clock;

    public FeedTriggerReleaseCreationCoordinator(
        IDocumentStore<ProjectTriggerExecution, string> projectTriggerExecutionStore,
        FeedTriggerReleaseCreator releaseCreator,
        IClock clock)
    {
        this.projectTriggerExecutionStore = projectTriggerExecutionStore;
        this.releaseCreator = releaseCreator;
        this.clock = clock;
    }

    /// <summary>
    /// The execution record is written before returning, so if that write throws, the exception
    /// propagates even when a release was already created.
    /// </summary>
    public async Task<ReleaseCreationResult> CreateRelease(
        FeedTrigger feedTrigger,
        Dictionary<DeploymentActionPackage, PackageVersion?> packageVersionByActionPackage,
        Release? latestRelease,
        IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup,
        ILog log,
        CancellationToken cancellationToken)
    {
        var (releaseCreationResult, createdRelease) = await TryCreateRelease(feedTrigger, packageVersionByActionPackage, latestRelease, feedLookup, log, cancellationToken);

        await AddOrUpdateTriggerLatestExecution(
            feedTrigger.ProjectTrigger,
            releaseCreationResult,
            createdRelease,
            packageVersionByActionPackage,
            cancellationToken);

        return releaseCreationResult;
    }

    async Task<(ReleaseCreationResult ReleaseCreationResult, Release? Release)> TryCreateRelease(
        FeedTrigger feedTrigger,
        Dictionary<DeploymentActionPackage, PackageVersion?> packageVersionByActionPackage,
        Release? latestRelease,
        IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup,
        ILog log,
        CancellationToken cancellationToken)
    {
        if (latestRelease == null)
        {
            // Entries with a null version still count here, so a map holding only null versions
            // still goes on to release creation.
            if (!packageVersionByActionPackage.Any())
            {
                log.Warn("Did not create a release as no valid packages are referenced.");
                return (ReleaseCreationResult.NoPackagesReferenced, null);
            }

            log.Info("No existing release matching the channel rules was found for the trigger.");

            // No explicit package versions are passed for a first release; the discovered versions
            // are not handed to the creator.
            var firstRelease = await CreateReleaseInternal(feedTrigger, Array.Empty<DeploymentActionPackageVersion>(), feedLookup, log, cancellationToken);
            return firstRelease != null ? (ReleaseCreationResult.CreatedFirstRelease, firstRelease) : (ReleaseCreationResult.ReleaseCreationFailed, null);
        }

        // Example: the latest release selected 1.2.0 for an action's package and the feed now has
        // 1.3.0, so that package is returned; if the feed still has 1.2.0 nothing is returned and
        // the result is NoAction.
        var updatedPackages = GetPackageVersionsNewerThanSelected(latestRelease.SelectedPackages, packageVersionByActionPackage);

        if (!updatedPackages.Any())
        {
            log.Info("No updated packages found. No release will be created.");
            return (ReleaseCreationResult.NoAction, null);
        }

        var logLinks = new PortalLogLinks(latestRelease.SpaceId);
        log.Verbose(
            "The following package versions have been found that are newer than those " +
            $"referenced in the latest release ({logLinks.Release(latestRelease)}): {string.Join(", ", updatedPackages.Select(p => p.PackageVersion))}");

        var newRelease = await CreateReleaseInternal(feedTrigger, updatedPackages, feedLookup, log, cancellationToken);
        return newRelease != null ? (ReleaseCreationResult.CreatedNewRelease, newRelease) : (ReleaseCreationResult.ReleaseCreationFailed, null);
    }

    /// <summary>
    /// Catches every exception, cancellation included, logs only its message and returns null,
    /// which the caller maps to ReleaseCreationFailed.
    /// </summary>
    async Task<Release?> CreateReleaseInternal(
        FeedTrigger feedTrigger,
        DeploymentActionPackageVersion[] packageVersions,
        IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup,
        ILog log,
        CancellationToken cancellationToken)
    {
        try
        {
            log.Info("Creating release...");
            var release = await releaseCreator.CreateRelease(feedTrigger, packageVersions, feedLookup, cancellationToken);
            var logLinks = new PortalLogLinks(release.SpaceId);
            log.Info(logLinks.Release(release) + " successfully created.");
            return release;
        }
        catch (Exception e)
        {
            log.Error("Unable to create release: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reuses the trigger's latest execution document when one exists, otherwise allocates an id
    /// and builds a new one; isFirstExecution is captured first and later selects Add over Update.
    /// </summary>
    async Task AddOrUpdateTriggerLatestExecution(
        ProjectTrigger projectTrigger,
        ReleaseCreationResult releaseCreationResult,
        Release? createdRelease,
        Dictionary<DeploymentActionPackage, PackageVersion?> packageVersionByActionPackage,
        CancellationToken cancellationToken)
    {
        var latestExecution = await projectTriggerExecutionStore.TryGetLatestByProjectTriggerId(projectTrigger.ProjectTriggerId, cancellationToken);
        var isFirstExecution = latestExecution == null;
        ReleaseId? latestCreatedReleaseId = null;

        if (latestExecution != null)
        {
            // If the stored detail is not a feed trigger detail the cast yields null, so no
            // earlier release id carries forward.
            var latestFeedTriggerExecution = latestExecution.Detail as FeedTriggerExecutionDetail;
            latestCreatedReleaseId = latestFeedTriggerExecution?.LastCreatedReleaseId;
        }

        var triggerExecution = latestExecution
         ?? new ProjectTriggerExecution(
             await projectTriggerExecutionStore.AllocateId(cancellationToken),
             projectTrigger.SpaceId,
             projectTrigger.ProjectId,
             projectTrigger.ProjectTriggerId);

        // The detail is replaced on every run: discovered packages reflect this run only, while
        // LastCreatedReleaseId keeps the earlier id when this run created no release.
        var triggerExecutionDetail = new FeedTriggerExecutionDetail
        {
            DiscoveredPackages = ToDiscoveredPackageVersions(packageVersionByActionPackage),
            LastCreatedReleaseId = createdRelease != null ? createdRelease.Id : latestCreatedReleaseId
        };

        triggerExecution.RecordNewExecution(
            clock.GetUtcTime(),
            RanToCompletion(releaseCreationResult),
            GetLatestExecutionMessage(releaseCreationResult),
            createdRelease != null,
            triggerExecutionDetail);

        if (isFirstExecution)
        {
            await projectTriggerExecutionStore.Add(triggerExecution, cancellationToken);    
        }
        else
        {
            await projectTriggerExecutionStore.Update(triggerExecution, cancellationToken);    
        }
    }

    static string GetLatestExecutionMessage(ReleaseCreationResult releaseCreationResult) => releaseCreationResult switch
    {
        ReleaseCreationResult.CreatedFirstRelease => "Created by the External Feed Trigger as the first release",
        ReleaseCreationResult.CreatedNewRelease => "New package version available",
        ReleaseCreationResult.NoPackagesReferenced => "Trigger failed to create release, as no packages are referenced",
        ReleaseCreationResult.NoAction => "Packages match previous version",
        ReleaseCreationResult.ReleaseCreationFailed => "Trigger failed to create release, see system task log for more detail",
        _ => throw new ArgumentOutOfRangeException(nameof(releaseCreationResult), releaseCreationResult, "Invalid ReleaseCreationResult"),
    };

    /// <summary>
    /// NoAction counts as completed, since finding nothing newer is a normal outcome; missing
    /// packages and creation errors do not.
    /// </summary>
    static bool RanToCompletion(ReleaseCreationResult releaseCreationResult) => releaseCreationResult switch
    {
        ReleaseCreationResult.CreatedFirstRelease => true,
        ReleaseCreationResult.CreatedNewRelease => true,
        ReleaseCreationResult.NoAction => true,
        ReleaseCreationResult.NoPackagesReferenced => false,
        ReleaseCreationResult.ReleaseCreationFailed => false,
        _ => throw new ArgumentOutOfRangeException(nameof(releaseCreationResult), releaseCreationResult, "Invalid ReleaseCreationResult"),
    };

    /// <summary>
    /// Starts with packages the trigger references but the latest release lacks, then adds those
    /// whose discovered version is strictly greater than the release's selected one.
    /// </summary>
    static DeploymentActionPackageVersion[] GetPackageVersionsNewerThanSelected(List<PackageStepVersion> selectedPackages,
        Dictionary<DeploymentActionPackage, PackageVersion?> triggerablePackageVersions)
    {
        var updatedPackageVersions = new List<DeploymentActionPackageVersion>();
        updatedPackageVersions.AddRange(GetTriggerablePackagesNotInLastRelease(selectedPackages, triggerablePackageVersions));

        foreach (var selectedPackage in selectedPackages)
        {
            // Builds the same key shape as the map; an empty package reference name becomes a null
            // reference id so it matches keys stored that way.
            var key = new DeploymentActionPackage(
                selectedPackage.ActionName.ToDeploymentActionIdOrName(),
                selectedPackage.PackageReferenceName.IsNullOrEmpty() ? null : selectedPackage.PackageReferenceName.ToPackageReferenceIdOrName());
            if (triggerablePackageVersions.TryGetValue(key, out var latestPackageVersion))
            {
                if (latestPackageVersion == null)
                {
                    // A null discovered version leaves nothing to compare, so the package is
                    // skipped.
                    continue;
                }
                
                // The release's stored version string is parsed with the discovered version's
                // format so both compare under the same versioning rules.
                var releasePackageVersion = VersionFactory.CreateVersion(selectedPackage.Version, latestPackageVersion.Version.Format);

                // Only a strictly greater version counts; an equal or lower one leaves the
                // release's package unchanged.
                if (latestPackageVersion.Version.CompareTo(releasePackageVersion) > 0)
                {
                    updatedPackageVersions.Add(
                        new DeploymentActionPackageVersion(key.DeploymentActionId, key.PackageReferenceId, latestPackageVersion));
                }
            }
        }

        return updatedPackageVersions.ToArray();
    }

    /// <summary>
    /// Packages new since the latest release count as updates whatever their version; null versions
    /// are dropped. Contains relies on DeploymentActionPackage equality, the same the dictionary
    /// lookup uses.
    /// </summary>
    static DeploymentActionPackageVersion[] GetTriggerablePackagesNotInLastRelease(List<PackageStepVersion> selectedPackages,
        Dictionary<DeploymentActionPackage, PackageVersion?> triggerablePackageVersions)
    {
        var previousReleasePackages = selectedPackages
            .Select(sp => new DeploymentActionPackage(
                sp.ActionName.ToDeploymentActionIdOrName(),
                sp.PackageReferenceName.IsNullOrEmpty() ? null : sp.PackageReferenceName.ToPackageReferenceIdOrName()))
            .ToList();

        return triggerablePackageVersions
            .Where(pv => !previousReleasePackages.Contains(pv.Key))
            .Where(pv => pv.Value is not null)
            .Select(pv => new DeploymentActionPackageVersion(pv.Key.DeploymentActionId, pv.Key.PackageReferenceId, pv.Value!))
            .ToArray();
    }

    /// <summary>
    /// Keeps only non-null versions as package id plus original version string, so the action each
    /// came from is not recorded and two actions sharing a package yield two entries.
    /// </summary>
    DiscoveredPackageVersion[] ToDiscoveredPackageVersions(Dictionary<DeploymentActionPackage, PackageVersion?> packageVersions) =>
        packageVersions.Values
            .WhereNotNull()
            .Select(v => new DiscoveredPackageVersion(
                v.PackageId,
                v.Version.OriginalString)).ToArray();
}
