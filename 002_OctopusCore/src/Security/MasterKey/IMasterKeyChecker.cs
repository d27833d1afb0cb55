/*
 * Checks whether a master key, possibly null, decrypts the certificate configuration JSON, using a
 * Serilog logger passed in.
 */
#nullable enable
using Serilog;

namespace Octopus.Core.Security.MasterKey;

public interface IMasterKeyChecker
{
    bool CanDecryptCertificateConfigurationWithMasterKey(string certificateConfigurationJson, string? masterKey, ILogger logger);
}
