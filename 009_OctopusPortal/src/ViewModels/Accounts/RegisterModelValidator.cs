/*
 * Validates a RegisterModel with FluentValidation: a required username limited to letters, digits
 * and a few punctuation characters, an optional email address, a required password scored by
 * MeetComplexityRequirements, and a matching confirmation.
 */
using System.Linq;
using Octopus.Core.Extensions;
using FluentValidation;

namespace Octopus.Portal.ViewModels.Accounts {
    public class RegisterModelValidator : AbstractValidator<RegisterModel> {
        public RegisterModelValidator() {
            RuleFor(m => m.Username).NotEmpty().WithMessage("Please enter a username.");
            RuleFor(m => m.Username).Must(p => p == null || p.ToCharArray().All(c => char.IsLetterOrDigit(c) || c == '.' || c == '@' || c == '!' || c == '-' || c == '_' || c == ' ')).WithMessage("A username can only contain letters, digits, periods, underscores, spaces and exclamation marks.");
            // The format is checked only when text is present, so an empty or whitespace-only
            // address passes.
            RuleFor(m => m.EmailAddress).EmailAddress().WithMessage("Please enter a valid email address.").Unless(m => string.IsNullOrWhiteSpace(m.EmailAddress));
            // These password rules have no conditions and run for every registration.
            RuleFor(m => m.Password).NotEmpty().WithMessage("Please enter a password.");
            RuleFor(m => m.Password).Must(MeetComplexityRequirements).WithMessage("Passwords should contain a mix of uppercase, lowercase, numbers or symbols and be at least 8 characters.");
            RuleFor(m => m.PasswordConfirm).Must((e, p) => e.Password == p).WithMessage("The passwords do not match. Please try again.");
        }

        /// <summary>
        /// Null, whitespace-only or shorter than 8 characters fails at once; otherwise at least
        /// three character classes must appear, so 'pass word1' passes with lower, whitespace and
        /// number.
        /// </summary>
        static bool MeetComplexityRequirements(string password)
        {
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
