namespace CalvaDor.MessageContracts;

/// <summary>
/// The API's root document: which application and version answers, the API schema version, the
/// installation's id, whether this is an early access build, and the links to the rest of the API.
/// </summary>
[MessageContract]
public class RootResource : Resource
{
    public string Application { get; set; } = default!;

    public string Version { get; set; } = default!;

    public string ApiVersion { get; set; } = default!;

    public Guid InstallationId { get; set; }

    public bool IsEarlyAccessProgram { get; set; }
}
