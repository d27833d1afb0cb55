/*
 * Checks that the master key checker returns false, rather than throwing, when the master key is
 * null or not valid base64, given a certificate configuration written as JSON.
 */
using Octopus.Core.Security.MasterKey;
using Serilog;

namespace Octopus.Tests.Core.Security;

public class MasterKeyCheckerTests
{
    const string CertificateConfiguration = "{\"CertificateData\":\"AAAA\",\"Thumbprint\":\"ABCDEF\"}";

    [Fact]
    public void A_missing_or_malformed_master_key_cannot_decrypt_the_certificate_configuration()
    {
        var checker = new MasterKeyChecker();

        Assert.False(checker.CanDecryptCertificateConfigurationWithMasterKey(CertificateConfiguration, null!, Substitute.For<ILogger>()));
        Assert.False(checker.CanDecryptCertificateConfigurationWithMasterKey(CertificateConfiguration, "not a base64 key", Substitute.For<ILogger>()));
    }
}
