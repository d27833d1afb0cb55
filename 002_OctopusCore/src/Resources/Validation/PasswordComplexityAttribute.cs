/*
 * Validation attribute that checks password strength with PasswordValidator, using one fixed error
 * message.
 */
namespace Octopus.Core.Resources.Validation
{
    public class PasswordComplexityAttribute : OctopusValidationAttribute
    {
        public PasswordComplexityAttribute() : base(Messages)
        {
        }

        const string Messages = "The password was too weak. Please try including a mix of numbers, uppercase and lowercase letters, and special characters.";

        public override bool IsValid(object value)
        {
            // The value is converted through ToString, so non-string values are judged by their
            // text.
            var passwordValue = (value ?? string.Empty).ToString()!;
            // Null, empty and whitespace passwords pass, and only non-blank values reach the
            // strength check.
            if (string.IsNullOrWhiteSpace(passwordValue)) return true;

            return PasswordValidator.IsPasswordStrongEnough(passwordValue);
        }
    }
}
