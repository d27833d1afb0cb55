/*
 * Converts a release's per-package build information into its resource form field by field. It
 * adds an issue tracker name, taken from the source of the first work item, or null when there are
 * no work items.
 */
using System.Linq;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.BuildInformation
{
    public static class ReleasePackageVersionBuildInformationExtensionMethods
    {
        public static ReleasePackageVersionBuildInformationResource ToReleasePackageVersionBuildInformationResource(
            this ReleasePackageVersionBuildInformation buildInformation)
        {
            // The issue tracker name depends on work item order, so callers that want a stable
            // name pass work items already sorted.
            return new ReleasePackageVersionBuildInformationResource
            {
                PackageId = buildInformation.PackageId,
                Version = buildInformation.Version,
                BuildEnvironment = buildInformation.BuildEnvironment,
                BuildNumber = buildInformation.BuildNumber,
                BuildUrl = buildInformation.BuildUrl,
                Branch = buildInformation.Branch,
                VcsType = buildInformation.VcsType,
                VcsRoot = buildInformation.VcsRoot,
                VcsCommitNumber = buildInformation.VcsCommitNumber,
                VcsCommitUrl = buildInformation.VcsCommitUrl,
                IssueTrackerName = buildInformation.WorkItems.FirstOrDefault()?.Source,
                WorkItems = buildInformation.WorkItems,
                Commits = buildInformation.Commits
            };
        }
    }
}
