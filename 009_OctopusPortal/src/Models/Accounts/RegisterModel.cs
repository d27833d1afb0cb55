/*
 * Registration form model with two layers of validation. Data annotations give required fields,
 * lengths and email format, plus remote checks that ask a Validation controller whether the
 * username, email and invite code are acceptable. A FluentValidation validator, linked through the
 * Validator attribute, adds a username character pattern, email format, password presence and
 * complexity, and confirmation matching.
 */
using FluentValidation;
using FluentValidation.Attributes;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web.Mvc;

namespace Octopus.Portal.Models.Accounts
{
    /// <summary>
    /// This attribute is how FluentValidation's MVC integration finds RegisterModelValidator for
    /// this type, so its rules run next to the annotation checks.
    /// </summary>
    [Validator(typeof(RegisterModelValidator))]
    public class RegisterModel
    {
        [Required]
        [StringLength(25)]
        [Remote("UsernameOk", "Validation", AdditionalFields = "InitialUsername", ErrorMessage = "That username is unavailable")]
        [Display(Name = "Username")]
        [Editor("SingleLineText", "Forms")]
        public string Username { get; set; }

        [Required]
        [EmailAddress]
        [StringLength(254)]
        [Remote("EmailOk", "Validation", AdditionalFields = "InitialEmailAddress", ErrorMessage = "That email address is already in use")]
        [Display(Name = "Email address")]
        [Editor("SingleLineText", "Forms")]
        public string EmailAddress { get; set; }

        [Required]
        [StringLength(75)]
        [Display(Name = "Display name")]
        [Editor("SingleLineText", "Forms")]
        public string DisplayName { get; set; }

        [Required, StringLength(100), DataType(DataType.Password)]
        [Display(Name = "Password")]
        [Editor("SingleLineText", "Forms")]
        public string Password { get; set; }

        [Required, StringLength(100), DataType(DataType.Password)]
        [Display(Name = "Confirm password")]
        [Editor("SingleLineText", "Forms")]
        public string PasswordConfirm { get; set; }

        /// <summary>
        /// Unlike the other remote checks, this one sends no extra field, only the code itself.
        /// </summary>
        [Required(ErrorMessage = "An invite code is required")]
        [Remote("InviteCodeOk", "Validation", ErrorMessage = "That invite code is invalid")]
        [Display(Name = "Invite code")]
        [Editor("SingleLineText", "Forms")]
        public string InviteCode { get; set; }
    }

    public class RegisterModelValidator : AbstractValidator<RegisterModel>
    {
        public RegisterModelValidator()
        {
            RuleFor(m => m.Username)
                .NotEmpty()
                    .WithMessage("Please enter a username.");

            RuleFor(m => m.Username)
                .Matches("^[A-Za-z0-9\\.!@_\\-]+$")
                    .WithMessage("A username can only contain letters, digits, periods and exclamation marks.");

            // Format is checked only when something was typed; an empty address is left to the
            // Required attribute.
            RuleFor(m => m.EmailAddress)
                .EmailAddress()
                    .Unless(m => string.IsNullOrWhiteSpace(m.EmailAddress))
                    .WithMessage("Please enter a valid email address.");

            RuleFor(m => m.Password)
                .NotEmpty()
                    .WithMessage("Please enter a password.");

            // A blank password fails here too, so an empty field shows both this message and the
            // one above.
            RuleFor(m => m.Password)
                .Must(MeetComplexityRequirements)
                    .WithMessage("Passwords should contain a mix of uppercase, lowercase, numbers or symbols and be at least 8 characters.");

            // Compares with Password on the same model; two nulls also count as a match.
            RuleFor(m => m.PasswordConfirm)
                .Must((e, p) => e.Password == p)
                    .WithMessage("The passwords do not match. Please try again.");
        }

        /// <summary>
        /// Needs at least 8 characters and at least 3 of 6 character classes, one point per class
        /// present.
        /// </summary>
        static bool MeetComplexityRequirements(string password)
        {
            // Null, empty or all-whitespace input fails before any counting.
            if (string.IsNullOrWhiteSpace(password)) return false;

            if (password.Length < 8) return false;

            // Example: "Abcdefg1" scores upper, lower and number for 3 and passes; "abcdefg!"
            // scores lower and punctuation for 2 and fails, because '!' is punctuation, not a
            // symbol, while '+' counts as a symbol.
            var complexity = 0;
            complexity += password.Any(char.IsUpper) ? 1 : 0;
            complexity += password.Any(char.IsLower) ? 1 : 0;
            complexity += password.Any(char.IsNumber) ? 1 : 0;
            complexity += password.Any(char.IsSymbol) ? 1 : 0;
            complexity += password.Any(char.IsWhiteSpace) ? 1 : 0;
            complexity += password.Any(char.IsPunctuation) ? 1 : 0;

            return complexity >= 3;
        }
    }
}
