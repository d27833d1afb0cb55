/*
 * Defines a token account whose encrypted Token is published as a sensitive variable. Both
 * constructors pass through the mapping constructor, which fixes AccountType to Token.
 */
using Octopus.Core.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources.Accounts;

namespace Octopus.Core.Model.Environments.Accounts
{
    public class TokenAccount : Account
    {
        [MappingConstructor]
        private TokenAccount()
        {
            AccountType = Octopus.Core.Resources.Accounts.AccountType.Token;
        }

        public TokenAccount(string spaceId) : this()
        {
            SpaceId = spaceId;
        }

        [Encrypted]
        public string Token { get; set; }

        public override void ContributeVariables(VariableCollection variables)
        {
            // The base account's variables are added first, then the token marked as sensitive.
            base.ContributeVariables(variables);
            variables.Add(SpecialVariables.Account.Token, Token, isSensitive: true);
        }
    }
}
