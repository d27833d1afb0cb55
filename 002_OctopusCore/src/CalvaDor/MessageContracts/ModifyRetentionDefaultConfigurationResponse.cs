namespace CalvaDor.MessageContracts;

/// <summary>
/// Empty reply to a change of the server-wide default retention.
/// </summary>
[MessageContract]
public class ModifyRetentionDefaultConfigurationResponse
{
}
