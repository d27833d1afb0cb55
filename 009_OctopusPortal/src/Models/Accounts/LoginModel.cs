/*
 * Login form data: username and password are required, the password renders as a password field,
 * and a checkbox flag carries the stay-logged-in choice.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models.Accounts
{
    public class LoginModel
    {
        [Required, Display(Name = "Username or email address")]
        public string Username { get; set; }

        [Required, DataType(DataType.Password)]
        public string Password { get; set; }

        [Display(Name = "Keep me logged in for 30 days")]
        public bool StayLoggedIn { get; set; }
    }
}
