namespace Octopus.Core.Features.Releases.CreateReleases;

/// <summary>
/// One plan entry for a package used by an action. The version comes from the resolver when the
/// plan is built; a step left without one may later take the latest version in its feed that the
/// channel's rule allows.
/// </summary>
public class PackageReleasePlanItem(string actionName, string? packageReferenceName, string packageId, string packageFeedId, bool isResolvable, string? version)
{
    bool versionFromLatest;

    public string ActionName { get; } = actionName;
    public string? PackageReferenceName { get; } = packageReferenceName;
    public string PackageId { get; } = packageId;
    public string PackageFeedId { get; } = packageFeedId;
    public bool IsResolvable { get; } = isResolvable;
    public string? Version { get; private set; } = version;

    /// <summary>
    /// The channel rule that applies to this package, if any.
    /// </summary>
    public Octopus.Core.Resources.ChannelVersionRuleResource? ChannelVersionRule { get; set; }

    /// <summary>
    /// The result of testing the version against the channel rule; null until it has been tested.
    /// </summary>
    public ChannelVersionRuleTestResult? ChannelVersionRuleTestResult { get; private set; }

    public bool ViolatesChannelVersionRule => ChannelVersionRuleTestResult != null
                                              && (!ChannelVersionRuleTestResult.SatisfiesVersionRange || !ChannelVersionRuleTestResult.SatisfiesPreReleaseTag);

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

    public string VersionRuleSummary
    {
        get
        {
            if (ChannelVersionRule == null)
                return "";
            var rule = $"Range: {ChannelVersionRule.VersionRange} Tag: {ChannelVersionRule.Tag}";
            return ViolatesChannelVersionRule ? rule + " (violated)" : rule;
        }
    }

    public void SetVersionFromLatest(string version)
    {
        Version = version;
        versionFromLatest = true;
    }

    public void SetChannelVersionRuleTestResult(ChannelVersionRuleTestResult result)
    {
        ChannelVersionRuleTestResult = result;
    }
}
