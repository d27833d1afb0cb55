/*
 * Converts the extension-facing OctoCookie into a Nancy cookie, copying name, value, flags, domain
 * and path.
 */
using Nancy.Cookies;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public static class OctoCookieExtensions
    {
        public static NancyCookie ConvertToNancyCookie(this OctoCookie cookie)
        {
            // NancyCookie takes a DateTime, so the offset expiry is converted to its UTC DateTime;
            // a null expiry stays null, which gives a session cookie.
            var nancyCookie = new NancyCookie(cookie.Name, cookie.Value, cookie.HttpOnly, cookie.Secure)
            {
                Domain = cookie.Domain,
                Path = cookie.Path,
                Expires = cookie.Expires.HasValue
                    ? (System.DateTime?)cookie.Expires.Value.UtcDateTime
                    : null
            };

            return nancyCookie;
        }
    }
}
