/*
 * Token account resource whose single token is held as a SensitiveValue.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Accounts
{
    public class TokenAccountResource : AccountResource
    {
        public TokenAccountResource()
        {
            // The token starts as an empty SensitiveValue rather than null.
            Token = new SensitiveValue();
        }

        public override AccountType AccountType => Resources.Accounts.AccountType.Token;

        /// <summary>
        /// Gives this error message when the token is null.
        /// </summary>
        [Required(ErrorMessage = "Please provide a token.")]
        [Writeable]
        public SensitiveValue Token { get; set; }
    }
}
