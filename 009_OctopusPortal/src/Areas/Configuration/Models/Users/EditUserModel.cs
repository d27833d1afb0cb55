/*
 * Holds the form data for creating or editing a user and checks it with the FluentValidation rules
 * attached through the Validator attribute. CreateFrom fills the model from a stored User, and
 * IsExisting, derived from Id, decides which password rules apply: every new user needs a password
 * that passes the complexity check, while an existing user is checked only when IsChangingPassword
 * is set.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using FluentValidation;
using FluentValidation.Attributes;

namespace Octopus.Portal.Areas.Configuration.Models.Users {
    [Validator(typeof(EditUserModelValidator))]
    public class EditUserModel {
        public string Id { get; set; }
        public string Username { get; set; }
        public string EmailAddress { get; set; }
        public string DisplayName { get; set; }
        public string Password { get; set; }
        public string PasswordConfirm { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// An Id that is null, empty or only whitespace counts as not existing.
        /// </summary>
        public bool IsExisting { get { return !string.IsNullOrWhiteSpace(Id); } }
        public bool IsChangingPassword { get; set; }
        public bool CreateAnother { get; set; }
        public string ApiKey { get; set; }

        /// <summary>
        /// Password fields stay null here, and IsDisabled is the inverse of IsActive, so an active
        /// user maps to IsDisabled false.
        /// </summary>
        public static EditUserModel CreateFrom(User user) {
            return new EditUserModel { DisplayName = user.DisplayName, EmailAddress = user.EmailAddress, Id = user.Id, IsDisabled = !user.IsActive, Username = user.Username, ApiKey = user.ApiKey};
        }
    }

    public class EditUserModelValidator : AbstractValidator<EditUserModel> {
        public EditUserModelValidator() {
            // The username may be blank while IsChangingPassword is set, so a password-only post
            // passes without it.
            RuleFor(m => m.Username).NotEmpty().WithMessage("Please enter a username.").Unless(m => m.IsChangingPassword);
            // A null username passes this rule and is left to NotEmpty; otherwise each character
            // must be a letter, a digit, a space or one of . @ ! - _, so 'j.doe@x' passes and
            // 'j/doe' fails.
            RuleFor(m => m.Username).Must(p => p == null || p.ToCharArray().All(c => char.IsLetterOrDigit(c) || c == '.' || c == '@' || c == '!' || c == '-' || c == '_' || c == ' ')).WithMessage("A username can only contain letters, digits, periods, spaces, underscores and exclamation marks.");
            RuleFor(m => m.EmailAddress).EmailAddress().WithMessage("Please enter a valid email address.");
            // This rule and the next are skipped for an existing user who is not changing the
            // password, such as Id 'users-1' with IsChangingPassword false.
            RuleFor(m => m.Password).NotEmpty().WithMessage("Please enter a password.").Unless(m => m.IsExisting && !m.IsChangingPassword);
            RuleFor(m => m.Password).Must(MeetComplexityRequirements).WithMessage("Passwords should contain a mix of uppercase, lowercase, numbers or symbols and be at least 8 characters.").Unless(m => m.IsExisting && !m.IsChangingPassword);
            // Confirmation is compared even when the password rules are skipped, so both fields
            // null passes.
            RuleFor(m => m.PasswordConfirm).Must((e, p) => e.Password == p).WithMessage("The passwords do not match. Please try again.");
        }

        /// <summary>
        /// Null, whitespace-only or shorter than 8 characters fails at once; otherwise at least
        /// three of six character classes must appear, and a character can count in more than one
        /// class. 'Abcdefg1' scores upper, lower and number for 3 and passes, while 'abcdefgh'
        /// scores 1 and fails.
        /// </summary>
        static bool MeetComplexityRequirements(string password) {
            if (string.IsNullOrWhiteSpace(password)) return false;
            if (password.Length < 8) return false;

            var metScore = 0;
            metScore += password.Any(char.IsUpper) ? 1 : 0;
            metScore += password.Any(char.IsLower) ? 1 : 0;
            metScore += password.Any(char.IsNumber) ? 1 : 0;
            metScore += password.Any(char.IsSymbol) ? 1 : 0;
            metScore += password.Any(char.IsWhiteSpace) ? 1 : 0;
            metScore += password.Any(char.IsPunctuation) ? 1 : 0;

            return metScore >= 3;
        }
    }
}
