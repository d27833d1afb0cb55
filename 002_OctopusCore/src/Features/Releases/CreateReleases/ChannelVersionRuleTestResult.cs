namespace Octopus.Core.Features.Releases.CreateReleases;

/// <summary>
/// The outcome of testing one package version against a channel's version rule. Null stands for a
/// channel without a rule, which every version satisfies; Failed for a version that satisfies
/// nothing.
/// </summary>
public class ChannelVersionRuleTestResult
{
    public IEnumerable<string> Errors { get; init; } = [];
    public bool SatisfiesVersionRange { get; init; }
    public bool SatisfiesPreReleaseTag { get; init; }

    public static ChannelVersionRuleTestResult Null() => new()
    {
        SatisfiesVersionRange = true,
        SatisfiesPreReleaseTag = true
    };

    public static ChannelVersionRuleTestResult Failed() => new()
    {
        SatisfiesVersionRange = false,
        SatisfiesPreReleaseTag = false
    };
}
