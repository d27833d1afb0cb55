namespace CalvaDor.MessageContracts.Features.SupportRequests;

/// <summary>
/// The id of the new support request, and a warning when the system report asked for could not be made.
/// </summary>
[MessageContract]
public class CreateSupportRequestResponse
{
    protected CreateSupportRequestResponse()
    {
    }

    public CreateSupportRequestResponse(SupportRequestId id)
    {
        Id = id;
    }

    public SupportRequestId Id { get; set; } = default!;

    [Optional]
    public string? SystemReportWarning { get; set; }
}
