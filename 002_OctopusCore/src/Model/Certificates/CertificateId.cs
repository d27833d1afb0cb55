/*
 * A tiny type for certificate ids, built with the "Certificates-" prefix, plus a string extension
 * that turns text into such an id.
 */
namespace Octopus.Core.Model.Certificates {
    using System.Diagnostics.CodeAnalysis;
    using Octopus.TinyTypes;
    
    public class CertificateId : PrefixedNumericStringTinyType
    {
        public CertificateId(string value) : base(value, "Certificates-")
        {
        }

    }

    public static class CertificateIdExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(value))]
        public static CertificateId? ToCertificateId(this string? value)
        {
            // Null, empty and whitespace-only input all give null instead of an id.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
        
            return new CertificateId(value);
        }
    }
}
