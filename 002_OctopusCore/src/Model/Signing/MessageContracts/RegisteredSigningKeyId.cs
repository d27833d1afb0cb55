/*
 * Wraps a signing key ID string in a case-insensitive tiny type, which code outside the assembly
 * can create only through the null-preserving string extension.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Signing.MessageContracts
{
    public class RegisteredSigningKeyId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        internal RegisteredSigningKeyId(string value) : base(value)
        {
        }
    }

    public static class RegisteredSigningKeyIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static RegisteredSigningKeyId? ToRegisteredSigningKeyId(this string? value)
        {
            // A null string maps to null; any other string, even an empty one, becomes an ID.
            return value == null ? null : new RegisteredSigningKeyId(value);
        }
    }
}
