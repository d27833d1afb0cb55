using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Reads a runbook by its name within a named project whose runbooks are kept in the database.
/// </summary>
[MessageContract]
public class GetRunbookByNameInDatabaseRequestV1 : IRequest<GetRunbookByNameInDatabaseRequestV1, GetRunbookByNameInDatabaseResponseV1>
{
    protected GetRunbookByNameInDatabaseRequestV1()
    {
    }

    public GetRunbookByNameInDatabaseRequestV1(ProjectName ownerName, RunbookName name)
    {
        OwnerName = ownerName;
        Name = name;
    }

    [Required]
    public ProjectName OwnerName { get; set; } = default!;

    [Required]
    public RunbookName Name { get; set; } = default!;
}
