namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The Git reference picked for a step's Git resource: the step's action, the resource's name
/// and the reference.
/// </summary>
public class SelectedGitResource
{
    public SelectedGitResource(string actionName, GitReferenceResource gitReferenceResource)
    {
        ActionName = actionName;
        GitReferenceResource = gitReferenceResource;
    }

    public string ActionName { get; set; }

    public string? GitResourceReferenceName { get; set; }

    public GitReferenceResource GitReferenceResource { get; set; }
}
