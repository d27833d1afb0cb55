namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The reference that was found, or, when it could not be used, the message saying why.
/// </summary>
[MessageContract]
public class ValidateGitRefResponse
{
    protected ValidateGitRefResponse()
    {
    }

    public ValidateGitRefResponse(ValidatedGitReferenceResource gitRef)
    {
        GitRef = gitRef;
    }

    public ValidateGitRefResponse(string message)
    {
        Message = message;
    }

    [Optional]
    public ValidatedGitReferenceResource? GitRef { get; set; }

    [Optional]
    public string? Message { get; set; }
}
