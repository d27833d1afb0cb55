/*
 * Checks the signature on a license held as XML, returning true or false.
 */
using System.Xml.Linq;

#pragma warning disable 1591

namespace Octopus.Core.Licensing
{
    public interface ILicenseVerifier
    {
        bool VerifySignature(XDocument document);
    }
}
#pragma warning restore 1591
