using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Holds the id of a channel as a string, compared without regard to case.
/// </summary>
public class ChannelId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ChannelId(string value) : base(value)
    {
    }
}

public static class ChannelIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ChannelId? ToChannelId(this string? value) => value == null ? null : new ChannelId(value);
}
