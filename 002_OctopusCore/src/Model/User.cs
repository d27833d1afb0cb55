/*
 * Represents a login account with a hashed password and a generated API key. New users start
 * active with a fresh key. SetPassword stores a hash from PasswordHasher, and ValidatePassword
 * checks against it, falling back to an older SHA-1 format and rewriting the stored hash in the
 * current format when that older format matches.
 */
using Octopus.Shared.Util;
using System.Text;
using System.Security.Cryptography;
using System;
using System.Linq;

namespace Octopus.Core.Model
{
    public class User
    {
        public User(string username)
        {
            Username = username;
            IsActive = true;

            GenerateNewApiKey();
        }

        public string Id { get; protected set; }
        public string Username { get; protected set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string Notes { get; set; }
        public string PasswordHashed { get; protected set; }
        public bool IsActive { get; set; }
        public string ApiKey { get; private set; }

        public void SetPassword(string plainTextPassword)
        {
            PasswordHashed = PasswordHasher.HashPassword(plainTextPassword);
        }

        public bool ValidatePassword(string plainTextPassword)
        {
            var verifiedUsingCurrentApproach = PasswordHasher.VerifyPassword(plainTextPassword, PasswordHashed);
            if (verifiedUsingCurrentApproach)
                return true;

            var verifiedUsingLegacyApproach = PasswordHashed == HashUsingLegacyApproach(plainTextPassword);
            if (verifiedUsingLegacyApproach)
            {
                // A legacy match replaces PasswordHashed with a hash in the current format, so a
                // successful validation can change the object's state.
                PasswordHashed = PasswordHasher.HashPassword(plainTextPassword);
                return true;
            }

            return false;
        }

        public void GenerateNewApiKey()
        {
            var guid = Guid.NewGuid();
            var bytes = new SHA1Managed().ComputeHash(Encoding.Default.GetBytes(guid + Username));

            // SHA-1 gives 20 bytes, which is 28 Base64 characters including one trailing "=";
            // dropping every non-alphanumeric character ("+", "/", "=") leaves at most 27, which
            // are then upper-cased.
            ApiKey = new string(Convert.ToBase64String(bytes).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        private string HashUsingLegacyApproach(string plainTextPassword)
        {
            // The legacy format is the Base64 of the SHA-1 of the username followed directly by
            // the password, with no separator.
            var combined = Username + plainTextPassword;
            var bytes = new SHA1Managed().ComputeHash(Encoding.Default.GetBytes(combined));
            return Convert.ToBase64String(bytes);
        }
    }
}
