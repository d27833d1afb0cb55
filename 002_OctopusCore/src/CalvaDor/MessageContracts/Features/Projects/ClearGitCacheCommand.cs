namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Clears the server's cache of Git repositories.
/// </summary>
[MessageContract]
public class ClearGitCacheCommand : ICommand<ClearGitCacheCommand, ClearGitCacheResponse>, ISystemScoped
{
}
