namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// The server task approval that was asked for.
/// </summary>
[MessageContract]
public class GetServerTaskApprovalByIdResponse
{
    protected GetServerTaskApprovalByIdResponse()
    {
    }

    public GetServerTaskApprovalByIdResponse(ServerTaskApprovalResource serverTaskApproval)
    {
        ServerTaskApproval = serverTaskApproval;
    }

    public ServerTaskApprovalResource? ServerTaskApproval { get; set; }
}
