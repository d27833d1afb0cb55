namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

/// <summary>
/// Holds no members.
/// </summary>
public static class MapFromFeedToFeedDto
{
}
