using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Holds either the id or the name of a channel as a string, compared without regard to case.
/// </summary>
public class ChannelIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public ChannelIdOrName(string value) : base(value)
    {
    }
}

public static class ChannelIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ChannelIdOrName? ToChannelIdOrName(this string? value) => value == null ? null : new ChannelIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static ChannelIdOrName? ToChannelIdOrName(this ChannelId? value) => value == null ? null : new ChannelIdOrName(value.Value);
}
