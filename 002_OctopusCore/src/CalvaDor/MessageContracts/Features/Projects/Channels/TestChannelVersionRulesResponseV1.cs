using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Whether the version satisfied the range and the tag pattern, and every problem found.
/// </summary>
[MessageContract]
public class TestChannelVersionRulesResponseV1
{
    public TestChannelVersionRulesResponseV1(IEnumerable<string> errors, bool satisfiesVersionRange, bool satisfiesPreReleaseTag)
    {
        Errors = new List<string>(errors);
        SatisfiesVersionRange = satisfiesVersionRange;
        SatisfiesPreReleaseTag = satisfiesPreReleaseTag;
    }

    protected TestChannelVersionRulesResponseV1()
    {
    }

    public List<string> Errors { get; set; } = new();

    public bool SatisfiesVersionRange { get; set; }

    public bool SatisfiesPreReleaseTag { get; set; }
}
