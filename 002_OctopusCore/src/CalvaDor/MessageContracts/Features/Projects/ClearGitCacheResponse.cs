namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Empty: the cache is being cleared.
/// </summary>
[MessageContract]
public class ClearGitCacheResponse
{
}
