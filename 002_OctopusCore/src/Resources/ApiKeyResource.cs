using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

/// <summary>
/// A user's API key as the API lists it: what it is for, whose it is, when it was made and when
/// it expires. The key itself is never returned, only that it is set and its hint.
/// </summary>
public class ApiKeyResource : Resource, IApiKeyResource
{
    public string? Purpose { get; set; }

    public string? UserId { get; set; }

    public SensitiveValue ApiKey { get; set; } = new();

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
