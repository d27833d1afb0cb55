/*
 * Sets the Authorization header on an HTTP request, either from a NetworkCredential or from a user
 * name and password pair.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Octopus.Core.Http
{
    public static class HttpRequestHeadersExtensions
    {
        public static void AddAuthenticationHeader(this HttpRequestHeaders headers, NetworkCredential credential)
        {
            // A null credential or a null user name leaves the header as it is.
            if (credential?.UserName == null) return;
            headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password)));
        }

        /// <summary>
        /// The Basic value is Base64 of ASCII "user:password". For example, "a" and "b" give "a:b",
        /// which encodes to "YTpi".
        /// </summary>
        public static void AddAuthenticationHeader(this HttpRequestHeaders headers, string userName, string password)
        {
            if (!string.IsNullOrWhiteSpace(userName))
            {
                var authenticationBytes = Encoding.ASCII.GetBytes(userName + ":" + password);
                headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authenticationBytes));
            }
            else if(!string.IsNullOrWhiteSpace(password))
            {
                headers.Authorization = new AuthenticationHeaderValue("Token", password);
            }
        }
    }
}
