/*
 * SSH key pair account resource made of a username, a private key file and a passphrase, with the
 * last two held as SensitiveValue.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Accounts
{
    public class SshKeyPairAccountResource : AccountResource
    {
        public SshKeyPairAccountResource()
        {
            // Both sensitive values start as empty objects, so a new instance has no null key
            // fields.
            PrivateKeyFile = new SensitiveValue();
            PrivateKeyPassphrase = new SensitiveValue();
        }

        public override AccountType AccountType => Resources.Accounts.AccountType.SshKeyPair;

        /// <summary>
        /// Only Username is trimmed; the key file and passphrase are left as given.
        /// </summary>
        [Trim]
        [Writeable]
        public string Username { get; set; }
        
        [Writeable]
        public SensitiveValue PrivateKeyFile { get; set; }
        
        [Writeable]
        public SensitiveValue PrivateKeyPassphrase { get; set; }
    }
}
