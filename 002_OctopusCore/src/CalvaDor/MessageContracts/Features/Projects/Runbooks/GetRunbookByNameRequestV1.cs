using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads a runbook by its name within a project named by the caller; always read from the database.
/// </summary>
[MessageContract]
public class GetRunbookByNameRequestV1 : IRequest<GetRunbookByNameRequestV1, GetRunbookByNameResponseV1>
{
    protected GetRunbookByNameRequestV1()
    {
    }

    public GetRunbookByNameRequestV1(ProjectName ownerName, RunbookName name)
    {
        OwnerName = ownerName;
        Name = name;
    }

    [Required]
    public ProjectName OwnerName { get; set; } = default!;

    [Required]
    public RunbookName Name { get; set; } = default!;
}
