namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A Git dependency of a deployment action: the action, by slug, and the dependency's name (empty
/// for the action's primary dependency).
/// </summary>
public class DeploymentActionGitDependencyResource
{
    public DeploymentActionGitDependencyResource(DeploymentActionSlug deploymentActionSlug, string gitDependencyName)
    {
        DeploymentActionSlug = deploymentActionSlug;
        GitDependencyName = gitDependencyName;
    }

    public DeploymentActionSlug DeploymentActionSlug { get; set; }

    public string GitDependencyName { get; set; }
}
