using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Runs a runbook kept in Git, at a Git reference, once for each entry in Runs; all runs share the
/// notes and the chosen packages and Git resources.
/// </summary>
[MessageContract]
public class RunGitRunbookCommand : ICommand<RunGitRunbookCommand, RunGitRunbookResponse>, ISpaceScoped
{
    protected RunGitRunbookCommand()
    {
    }

    public RunGitRunbookCommand(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId runbookId, RunGitRunbookRun[] runs)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        RunbookId = runbookId;
        Runs = runs;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    [Required]
    public RunbookId RunbookId { get; set; } = null!;

    [Required]
    public RunGitRunbookRun[] Runs { get; set; } = [];

    [Optional]
    public string Notes { get; set; } = string.Empty;

    [Optional]
    public IReadOnlyList<SelectedPackage> SelectedPackages { get; set; } = [];

    [Optional]
    public IReadOnlyList<SelectedGitResource> SelectedGitResources { get; set; } = [];
}
