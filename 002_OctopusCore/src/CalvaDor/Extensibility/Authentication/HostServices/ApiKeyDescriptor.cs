namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// An API key to give a user as it is created: what it is for, and the key itself.
/// </summary>
public class ApiKeyDescriptor
{
    public ApiKeyDescriptor(string purpose, string apiKey)
    {
        Purpose = purpose;
        ApiKey = apiKey;
    }

    public string Purpose { get; }

    public string ApiKey { get; }
}
