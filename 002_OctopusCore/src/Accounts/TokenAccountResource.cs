/*
 * API shape of a token account, carrying one required secret.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Accounts
{
    internal class TokenAccountResource : AccountDetailsResource
    {
        /// <summary>
        /// Token starts as a new SensitiveValue, so the Required check sees a non-null value unless
        /// a caller sets Token to null.
        /// </summary>
        public TokenAccountResource()
        {
            Token = new SensitiveValue();
        }

        public override AccountType AccountType => AccountTypes.TokenAccountType;

        [Required(ErrorMessage = "Please provide a token.")]
        public SensitiveValue Token { get; set; }
    }
}
