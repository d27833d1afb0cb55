/*
 * Defines an SSH key-pair account that holds a username, an encrypted private key file and an
 * encrypted passphrase. The public JSON constructor chains to the private mapping constructor, so
 * AccountType is set to SshKeyPair before SpaceId is assigned.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Model;

namespace Octopus.Core.Model.Environments.Accounts
{
    public class SshKeyPairAccount : Account
    {
        [JsonConstructor]
        public SshKeyPairAccount(string spaceId) : this()
        {
            SpaceId = spaceId;
        }

        [MappingConstructor]
        private SshKeyPairAccount()
        {
            AccountType = Octopus.Core.Resources.Accounts.AccountType.SshKeyPair;
        }

        public string Username { get; set; }
        [Encrypted]
        public string PrivateKeyFile { get; set; }
        [Encrypted]
        public string PrivateKeyPassphrase { get; set; }

        /// <summary>
        /// Declines every variable, and ExpandVariable returns an empty list, so this account never
        /// expands into variables.
        /// </summary>
        public override bool CanExpandVariable(VariableDeclaration variable)
        {
            return false;
        }

        public override System.Collections.Generic.IEnumerable<VariableDeclaration> ExpandVariable(VariableDeclaration variable)
        {
            return new System.Collections.Generic.List<VariableDeclaration>();
        }
    }
}
