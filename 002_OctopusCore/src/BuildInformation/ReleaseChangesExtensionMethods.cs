/*
 * Flattens a release's per-package build information into a release changes resource. Each package
 * entry is copied, and the work items and commits of all packages are pooled.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.IssueTrackers;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.BuildInformation
{
    public static class ReleaseChangesExtensionMethods
    {
        public static ReleaseChangesResource ToReleaseChangesResource(this ReleaseChanges source)
        {
            var workItems = new List<WorkItemLink>();
            var commits = new List<CommitDetails>();

            // Work items and commits are collected in package order before deduplication.
            foreach (var workItemAssociation in source.VersionBuildInformation)
            {
                workItems.AddRange(workItemAssociation.WorkItems);
                commits.AddRange(workItemAssociation.Commits);
            }
            // Work items are sorted and then deduplicated, while commits are only deduplicated and
            // keep the order they were first seen in. Equality comes from each type's own Equals.
            return new ReleaseChangesResource
            {
                Version = source.Version,
                ReleaseNotes = source.ReleaseNotes,
                BuildInformation = source.VersionBuildInformation
                    .Select(MapPackageBuildMetadata)
                    .ToList(),
                WorkItems = workItems
                    .OrderBy(w => w)
                    .Distinct().ToList(),
                Commits = commits.Distinct().ToList()
            };
        }
        
        /// <summary>
        /// Builds a new entry with the same field values instead of returning the input.
        /// </summary>
        static ReleasePackageVersionBuildInformation MapPackageBuildMetadata(ReleasePackageVersionBuildInformation arg)
            => new()
            {
                PackageId = arg.PackageId,
                Version = arg.Version,
                BuildEnvironment = arg.BuildEnvironment,
                BuildUrl = arg.BuildUrl,
                BuildNumber = arg.BuildNumber,
                Branch = arg.Branch,
                VcsType = arg.VcsType,
                VcsRoot = arg.VcsRoot,
                VcsCommitNumber = arg.VcsCommitNumber,
                VcsCommitUrl = arg.VcsCommitUrl,
                WorkItems = arg.WorkItems,
                Commits = arg.Commits
            };
    }
}
