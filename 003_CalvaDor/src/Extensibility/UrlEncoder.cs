using System.Web;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor.Extensibility
{
    public class UrlEncoder : IUrlEncoder
    {
        public string UrlEncode(string value)
        {
            // HttpUtility uses form encoding, so a space becomes '+'; it is sent as "%20" instead,
            // because UrlDecode keeps a '+' in a value without '%'.
            return HttpUtility.UrlEncode(value).Replace("+", "%20");
        }

        public string UrlDecode(string value)
        {
            // A value with '+' but no '%' is returned unchanged, so its '+' is not decoded to a
            // space.
            if (value.IndexOf('%') == -1)
            {
                // Don't use HttpUtility.UrlDecode if the value does not contain encoded characters, it is expensive
                return value;
            }

            return HttpUtility.UrlDecode(value);
        }
    }
}
