using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// A newly created API key: the one answer that carries the key in clear text, set after mapping
/// by the handler that made it.
/// </summary>
public class ApiKeyCreatedResource : Resource, IApiKeyResource
{
    public string? Purpose { get; set; }

    public string? UserId { get; set; }

    public string? ApiKey { get; set; }

    public DateTimeOffset Created { get; set; }

    public DateTimeOffset? Expires { get; set; }

    public string? LastModifiedBy { get; set; }

    public DateTimeOffset? LastModifiedOn { get; set; }

    string? IApiKeyResource.Id
    {
        get => Id;
        set => Id = value!;
    }
}
