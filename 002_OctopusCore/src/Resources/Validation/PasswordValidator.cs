using System.Linq;

namespace Octopus.Core.Resources.Validation
{
    /// <summary>
    /// The strength rule behind PasswordComplexityAttribute and User.ChangePasswordOnlyIfStrongEnough:
    /// long enough, and a mix of numbers, uppercase and lowercase letters, and special characters
    /// (at least three of those four kinds).
    /// </summary>
    public static class PasswordValidator
    {
        const int MinimumLength = 8;
        const int MinimumKindsOfCharacter = 3;

        public static bool IsPasswordStrongEnough(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
                return false;

            var kinds = 0;
            if (password.Any(char.IsDigit)) kinds++;
            if (password.Any(char.IsUpper)) kinds++;
            if (password.Any(char.IsLower)) kinds++;
            if (password.Any(c => !char.IsLetterOrDigit(c))) kinds++;
            return kinds >= MinimumKindsOfCharacter;
        }
    }
}
