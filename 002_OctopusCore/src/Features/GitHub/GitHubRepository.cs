/*
 * Holds a GitHub repository's id, name and git URL. The setters are private, so the values are
 * fixed at construction from outside the class.
 */
namespace Octopus.Core.Features.GitHub;

public class GitHubRepository
{
    public GitHubRepository(string repositoryId, string repositoryName, string gitUrl)
    {
        RepositoryId = repositoryId;
        RepositoryName = repositoryName;
        GitUrl = gitUrl;
    }

    public string RepositoryId { get; private set; }
    public string RepositoryName { get; private set; }
    public string GitUrl { get; private set; }
}
