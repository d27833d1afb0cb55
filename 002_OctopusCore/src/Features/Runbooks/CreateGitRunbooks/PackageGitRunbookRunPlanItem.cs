namespace Octopus.Core.Features.Runbooks.CreateGitRunbooks
{
    /// <summary>
    /// One plan entry for a package used by an action. The version comes from the resolver when
    /// the plan is built; a step left without one may later take the latest version in its feed.
    /// </summary>
    public class PackageGitRunbookRunPlanItem
    {
        bool versionFromLatest;

        public PackageGitRunbookRunPlanItem(string actionName, string packageReferenceName, string packageId, string packageFeedId, bool isResolvable, string? version)
        {
            ActionName = actionName;
            PackageReferenceName = packageReferenceName;
            PackageId = packageId;
            PackageFeedId = packageFeedId;
            IsResolvable = isResolvable;
            Version = version;
        }

        public string ActionName { get; }
        public string PackageReferenceName { get; }
        public string PackageId { get; }
        public string PackageFeedId { get; }
        public bool IsResolvable { get; }
        public string? Version { get; private set; }

        /// <summary>
        /// Where the version came from, for the plan's table.
        /// </summary>
        public string VersionSource
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Version))
                    return IsResolvable ? "Unresolved" : "Cannot resolve";
                return versionFromLatest ? "Latest available" : "User specified";
            }
        }

        public void SetVersionFromLatest(string version)
        {
            Version = version;
            versionFromLatest = true;
        }
    }
}
