/*
 * Removes commits and work items that repeat across a sequence of releases, keeping only the first
 * occurrence per package id in input order. It reports how many of each were dropped through the
 * out parameters. The input objects are not modified; every release and package entry is rebuilt
 * with filtered arrays.
 */
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Model.Projects
{
    public class ReleaseChangesCalculator
    {
        public static List<ReleaseChanges> CleanupDuplicateCommits(List<ReleaseChanges> releaseChanges, out int commitsRemoved, out int workItemsRemoved)
        {
            commitsRemoved = 0;
            workItemsRemoved = 0;
            // Seen commit ids and work items are tracked per package id across all releases. A
            // commit in an earlier release suppresses the same commit for that package in later
            // ones, while the same commit under a different package id is kept.
            var uniqueCommits = new Dictionary<string, List<string>>();
            var uniqueWorkItems = new Dictionary<string, List<WorkItemLink>>();
            var cleanedRelease = new List<ReleaseChanges>();
            foreach (var release in releaseChanges)
            {
                var cleanedVersionBuildInformation = new List<ReleasePackageVersionBuildInformation>();
                var cleanedRelaseBuildInformation = new ReleaseChanges(release.Version) { ReleaseNotes = release.ReleaseNotes };
                // A null VersionBuildInformation is treated as empty, giving a release with no
                // package entries.
                foreach (var packageVersion in release.VersionBuildInformation ?? [])
                {
                    if (!uniqueCommits.ContainsKey(packageVersion.PackageId))
                        uniqueCommits[packageVersion.PackageId] = new List<string>();

                    if (!uniqueWorkItems.ContainsKey(packageVersion.PackageId))
                        uniqueWorkItems[packageVersion.PackageId] = new List<WorkItemLink>();

                    var cleanedCommits = new List<CommitDetails>();
                    foreach (var commit in packageVersion.Commits)
                    {
                        if (uniqueCommits[packageVersion.PackageId].Contains(commit.Id))
                        {
                            commitsRemoved++;
                            continue;
                        }

                        cleanedCommits.Add(commit);
                        // Commits with an empty id are kept but never recorded, so all of them
                        // survive; for example, two empty-id commits for one package both remain
                        // and commitsRemoved stays 0.
                        if (commit.Id != "")
                            uniqueCommits[packageVersion.PackageId].Add(commit.Id);
                    }

                    var cleanedWorkItems = new List<WorkItemLink>();
                    foreach (var workItem in packageVersion.WorkItems)
                    {
                        // A work item counts as a duplicate only when both Id and Source match;
                        // the same id from a different source is kept.
                        if (uniqueWorkItems[packageVersion.PackageId].Any(wi => wi.Id == workItem.Id && wi.Source == workItem.Source))
                        {
                            workItemsRemoved++;
                            continue;
                        }
                        else
                        {
                            uniqueWorkItems[packageVersion.PackageId].Add(workItem);
                            cleanedWorkItems.Add(workItem);
                        }
                    }

                    cleanedVersionBuildInformation.Add(new ReleasePackageVersionBuildInformation
                    {
                        PackageId = packageVersion.PackageId,
                        Version = packageVersion.Version,
                        BuildEnvironment = packageVersion.BuildEnvironment,
                        BuildNumber = packageVersion.BuildNumber,
                        BuildUrl = packageVersion.BuildUrl,
                        Branch = packageVersion.Branch,
                        VcsType = packageVersion.VcsType,
                        VcsRoot = packageVersion.VcsRoot,
                        VcsCommitNumber = packageVersion.VcsCommitNumber,
                        VcsCommitUrl = packageVersion.VcsCommitUrl,
                        WorkItems = cleanedWorkItems.ToArray(),
                        Commits = cleanedCommits.ToArray()
                    });
                }

                cleanedRelaseBuildInformation.VersionBuildInformation = cleanedVersionBuildInformation.ToArray();
                cleanedRelease.Add(cleanedRelaseBuildInformation);
            }

            return cleanedRelease;
        }
    }
}
