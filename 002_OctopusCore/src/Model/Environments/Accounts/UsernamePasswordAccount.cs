/*
 * Defines a username-and-password account. The JSON constructor chains to the mapping constructor,
 * so AccountType is always UsernamePassword. ContributeVariables publishes both credentials on top
 * of the base account's variables.
 */
using Newtonsoft.Json;
using Octopus.Core.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Accounts;

namespace Octopus.Core.Model.Environments.Accounts
{
    public class UsernamePasswordAccount : Account
    {
        [JsonConstructor]
        public UsernamePasswordAccount(string spaceId) : this()
        {
            SpaceId = spaceId;
        }

        [MappingConstructor]
        private UsernamePasswordAccount()
        {
            AccountType = Octopus.Core.Resources.Accounts.AccountType.UsernamePassword;
        }
        
        public string Username { get; set; }
        [Encrypted]
        public string Password { get; set; }

        public override void ContributeVariables(VariableCollection variables)
        {
            base.ContributeVariables(variables);
            // Username is added without the sensitivity flag, while the encrypted Password is
            // added with isSensitive set.
            variables.Add(SpecialVariables.Account.Username, Username);
            variables.Add(SpecialVariables.Account.Password, Password, isSensitive: true);
        }
    }
}
