using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects.Channels;

/// <summary>
/// Holds a channel name as a string, compared without regard to case.
/// </summary>
public class ChannelName : CaseInsensitiveStringTinyType
{
    public ChannelName(string value) : base(value)
    {
    }
}

public static class ChannelNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ChannelName? ToChannelName(this string? value) => value == null ? null : new ChannelName(value);
}
