/*
 * Contract for checking that an XML license document carries a valid signature.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

namespace CalvaDor.Licensing
{
    public interface ILicenseVerifier
    {
        bool VerifySignature(XDocument document);
    }
}
