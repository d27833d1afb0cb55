/*
 * Turns an email address into a Gravatar image URL by hashing a normalized form of the address
 * into hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Core.Routes.External
{
    public class UserRoutes
    {
        public string Gravatar(string email)
        {
            // Trimming and lower-casing first make addresses differing only in case or surrounding
            // spaces map to the same hash; a null email throws here, before the try block is
            // reached.
            var ok = TryHexMd5(email.Trim().ToLowerInvariant(), out var hex);
            // If hashing fails, a fixed fallback id is used so a URL is still returned.
            var id = ok ? hex! : "00000000000000000000000000000000";
            return $"https://www.gravatar.com/avatar/{id}?d=blank";
        }

        private bool TryHexMd5(string s, out string? hexMd5)
        {
            hexMd5 = null;
            try
            {
                using var md5 = MD5.Create();
                var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                var sb = new StringBuilder(bytes.Length * 2);
                // Each of the 16 MD5 bytes becomes two lowercase hex digits, e.g. 0x0A gives "0a",
                // giving 32 characters in all.
                foreach (var b in bytes) sb.Append(b.ToString("x2"));
                hexMd5 = sb.ToString();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
