using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads a runbook by its name within a named project, at a Git reference.
/// </summary>
[MessageContract]
public class GetRunbookByNameInGitRequestV1 : IRequest<GetRunbookByNameInGitRequestV1, GetRunbookByNameInGitResponseV1>
{
    protected GetRunbookByNameInGitRequestV1()
    {
    }

    public GetRunbookByNameInGitRequestV1(ProjectName ownerName, GitUnknownRef gitRef, RunbookName name)
    {
        OwnerName = ownerName;
        GitRef = gitRef;
        Name = name;
    }

    [Required]
    public ProjectName OwnerName { get; set; } = default!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = default!;

    [Required]
    public RunbookName Name { get; set; } = default!;
}
