namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// The older form of <see cref="TestChannelVersionRulesResponseV1"/>, with the errors as an array.
/// </summary>
[MessageContract]
public class TestChannelVersionRulesResponse
{
    public TestChannelVersionRulesResponse(bool satisfiesVersionRange, bool satisfiesPreReleaseTag, string[] errors)
    {
        SatisfiesVersionRange = satisfiesVersionRange;
        SatisfiesPreReleaseTag = satisfiesPreReleaseTag;
        Errors = errors;
    }

    protected TestChannelVersionRulesResponse()
    {
    }

    public bool SatisfiesVersionRange { get; set; }

    public bool SatisfiesPreReleaseTag { get; set; }

    public string[] Errors { get; set; } = [];
}
