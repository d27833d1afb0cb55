/*
 * Id type for PKCE code verifiers, plus a helper that converts a string into one.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Security.Pkce
{
    public class PkceCodeVerifierId : CaseInsensitiveStringTinyType
    {
        public PkceCodeVerifierId(string value) : base(value)
        {
        }
    }

    public static class PkceCodeVerifierIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static PkceCodeVerifierId? ToPkceCodeVerifierId(this string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return new PkceCodeVerifierId(value);
            }

            return null;
        }
    }
}
