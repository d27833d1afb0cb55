/*
 * Holds a single sensitive token and exposes it both as a sensitive variable and as the
 * credential.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Variables.Special;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace Octopus.Core.Accounts
{
    internal class TokenAccountDetails : AccountDetails
    {
        /// <summary>
        /// Parameterless constructor that Newtonsoft.Json uses when deserializing; Token is filled
        /// afterwards through its init accessor.
        /// </summary>
        [JsonConstructor]
        protected TokenAccountDetails()
        {
            
        }

        public TokenAccountDetails(SensitiveString token)
        {
            Token = token;
        }

        public SensitiveString Token { get; init; }
        public override AccountType AccountType => AccountTypes.TokenAccountType;

        public override IEnumerable<Variable> ContributeVariables()
        {
            // Marked Sensitive so the value is handled as a secret variable. It reads Token.Value,
            // so Token must be non-null.
            yield return new Variable(SpecialVariables.Account.Token, Token.Value, Octopus.Variables.VariableType.Sensitive);
        }

        public override Credentials GetCredential() => new(Token.Value);
    }
}
