/*
 * Builds a Basic Authorization header: user name and password joined by a colon, ASCII-encoded,
 * then Base64, so "u:p" becomes "dTpw".
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Octopus.Core.Http
{
    public static class NetworkCredentialExtensionMethods
    {
        public static AuthenticationHeaderValue CreateAuthenticationHeader(this NetworkCredential credential)
        {
            var authData = Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password);
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authData));
        }
    }
}
