namespace CalvaDor.MessageContracts;

/// <summary>
/// Reads the server-wide default retention.
/// </summary>
[MessageContract]
public class GetRetentionDefaultConfigurationRequest : IRequest<GetRetentionDefaultConfigurationRequest, GetRetentionDefaultConfigurationResponse>, ISystemScoped
{
}
