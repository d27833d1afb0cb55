/*
 * Converts a string to a SigningKeyId, returning null for null, empty or whitespace input. The
 * attribute lets nullable analysis treat the result as non-null when the argument is non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Octopus.Core.Features.Signing.MessageContracts;

public static class SigningKeyIdExtensionMethods
{
    [return: NotNullIfNotNull(nameof(value))]
    public static SigningKeyId? ToSigningKeyId(this string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            ? new SigningKeyId(value)
            : null;
    }
}
