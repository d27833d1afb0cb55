using Octopus.Core.Model.Git;

namespace Octopus.Core.Model.PlatformHub;

/// <summary>
/// Id of a document stored in the platform hub's Git repository, at the ref it was read from.
/// </summary>
public interface IPlatformHubGitId : IGitId
{
}
