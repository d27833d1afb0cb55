/*
 * Names where a signing public key is hosted, as a case-insensitive string value type with two
 * predefined values.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Configuration.Signing.MessageContracts
{
    public class PublicKeyHostingLocation : CaseInsensitiveStringTinyType
    {
        public PublicKeyHostingLocation(string value) : base(value)
        {
        }
        /// <summary>
        /// Each access builds a new instance, so comparisons such as Contains must rely on Equals,
        /// not on reference identity.
        /// </summary>
        public static PublicKeyHostingLocation Internal => new PublicKeyHostingLocation("Internal");
        public static PublicKeyHostingLocation External => new PublicKeyHostingLocation("External");
    }
}
