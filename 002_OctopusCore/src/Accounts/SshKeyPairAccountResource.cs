/*
 * API shape of an SSH key pair account, with a required username and two secret values.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Accounts;

public class SshKeyPairAccountResource : AccountDetailsResource
{
    /// <summary>
    /// Both secrets start as fresh SensitiveValue instances, replacing the default! placeholders,
    /// so a newly built resource has non-null secrets.
    /// </summary>
    public SshKeyPairAccountResource()
    {
        PrivateKeyFile = new SensitiveValue();
        PrivateKeyPassphrase = new SensitiveValue();
    }

    public override AccountType AccountType => AccountTypes.SshKeyPairAccountType;
    
    [Required]
    public string Username { get; set; } = default!;

    public SensitiveValue PrivateKeyFile { get; set; } = default!;
    
    public SensitiveValue PrivateKeyPassphrase { get; set; } = default!;
}
