/*
 * Defines a case-sensitive string id type for platform hub connections, plus a string extension
 * that turns null into null and any other value into an id.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.PlatformHub;

public class PlatformHubConnectionId(string value) : CaseSensitiveStringTinyType(value), IIdTinyType;

public static class PlatformHubConnectionIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static PlatformHubConnectionId? ToPlatformHubConnectionId(this string? value)
    {
        if (value == null)
            return null;
        return new PlatformHubConnectionId(value);
    }
}
