/*
 * Builds a Basic authentication header value from a credential, as Base64 of the ASCII bytes of
 * "UserName:Password".
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Octopus.Core.Http
{
    public static class NetworkCredentialExtensions
    {
        public static AuthenticationHeaderValue CreateAuthenticationHeader(this NetworkCredential credential)
        {
            // Has no null check, so the credential must not be null.
            var authenticationBytes = Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password);
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));
        }
    }
}
