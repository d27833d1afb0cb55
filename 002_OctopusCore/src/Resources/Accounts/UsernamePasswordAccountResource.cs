/*
 * Username and password account resource. The username is trimmed and required, and the password
 * is held as a SensitiveValue.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Accounts
{
    public class UsernamePasswordAccountResource : AccountResource
    {
        public UsernamePasswordAccountResource()
        {
            // The password starts as an empty SensitiveValue rather than null.
            Password = new SensitiveValue();
        }

        public override AccountType AccountType => Resources.Accounts.AccountType.UsernamePassword;
        
        /// <summary>
        /// Trim and Required apply to Username only; Password has neither.
        /// </summary>
        [Trim]
        [Required(ErrorMessage = "Please provide a username.")]
        [Writeable]
        public string Username { get; set; }
        
        [Writeable]
        public SensitiveValue Password { get; set; }
    }
}
