namespace CalvaDor.MessageContracts;

/// <summary>
/// The server-wide default retention as the API carries it: the days kept (none when unset) and
/// who last changed it, when.
/// </summary>
public class RetentionDefaultConfigurationResource : Resource
{
    public int? RetentionDays { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }
}
