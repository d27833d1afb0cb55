/*
 * Stores an SSH username, private key file and passphrase, and contributes no variables.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Accounts;

public class SshKeyPairAccountDetails : AccountDetails
{
    public override AccountType AccountType => AccountTypes.SshKeyPairAccountType;
    public string Username { get; init; }

    public SensitiveString PrivateKeyFile { get; init; }
    
    public SensitiveString PrivateKeyPassphrase { get; init; }

    public override IEnumerable<Variable> ContributeVariables()
    {
        yield break;
    }

    /// <summary>
    /// Reads PrivateKeyFile.Value without a null check, which relies on the validator's NotNull
    /// rule for the key file. The passphrase is not part of the credential.
    /// </summary>
    public override Credentials GetCredential() => new(Username, PrivateKeyFile.Value);
}
