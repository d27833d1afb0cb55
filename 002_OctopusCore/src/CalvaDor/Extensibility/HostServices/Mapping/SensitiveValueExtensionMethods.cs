using CalvaDor.MessageContracts;
using Octopus.Data.Model;

namespace CalvaDor.Extensibility.HostServices.Mapping;

/// <summary>
/// Turns stored secrets into the API's sensitive values and back. A secret never leaves in the
/// clear: the outgoing value says only whether one is stored.
/// </summary>
public static class SensitiveValueExtensionMethods
{
    public static SensitiveValue ToSensitiveValue(this SensitiveString? value)
        => SensitiveValue.ForOutbound(value?.Value);

    /// <summary>
    /// The secret to store for an incoming <paramref name="value"/>: its new value when it carries
    /// one; <paramref name="existing"/> when the request left the secret out or said it is still
    /// set; none when the request cleared it.
    /// </summary>
    public static SensitiveString? ToSensitiveStringOrExisting(this SensitiveValue? value, SensitiveString? existing)
    {
        if (value is null)
            return existing;

        if (value.NewValue is not null)
            return value.NewValue.ToSensitiveString();

        return value.HasValue ? existing : null;
    }
}
