/*
 * Checks that wrapping a one-line PemException gives a message naming the certificate and its id,
 * followed by the PEM error text, without throwing.
 */
using Octopus.Core.Model;
using Org.BouncyCastle.OpenSsl;

namespace Octopus.Tests.Core.Model;

public class CertificateParseExceptionTests
{
    [Fact]
    public void A_one_line_pem_error_gives_its_message_instead_of_throwing()
    {
        var exception = new CertificateParseException(new PemException("problem creating private key"), "Web", "Certificates-1");

        Assert.Equal("Unable to parse certificate 'Web' (id: Certificates-1): problem creating private key", exception.Message);
    }
}
