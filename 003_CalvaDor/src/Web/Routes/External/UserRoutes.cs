/*
 * Builds a Gravatar image link from an email by MD5-hashing its trimmed, lower-cased form; d=blank
 * asks Gravatar for a blank image when no avatar exists.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CalvaDor.Web.Routes.External
{
    public class UserRoutes
    {
        public string Gravatar(string email)
        {
            // email must not be null, because Trim runs outside TryHexMd5's catch; if hashing
            // fails, a 32-character zero string of the same length stands in for the hash.
            var hashed = TryHexMd5(email.Trim().ToLowerInvariant(), out string converted) ? converted : "00000000000000000000000000000000";
            return $"https://www.gravatar.com/avatar/{hashed}?d=blank";
        }

        bool TryHexMd5(string s, out string hexMd5)
        {
            hexMd5 = null;

            try
            {
                var byteArr = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s));

                var builder = new StringBuilder();

                for (int i = 0; i < byteArr.Length; i++)
                {
                    // Each of MD5's 16 bytes becomes two lowercase hex digits, for example 10
                    // becomes "0a", giving 32 characters.
                    builder.Append(byteArr[i].ToString("x2"));
                }

                hexMd5 = builder.ToString();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
