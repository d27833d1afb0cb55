/*
 * Stores and reads the per-request nonce in HttpContext.Items under the key that
 * GenerateNonceMiddleware defines.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Middleware
{
    public static class HttpContextExtensionMethods
    {
        public static void SetNonce(this HttpContext httpContext, string nonce)
        {
            httpContext.Items[GenerateNonceMiddleware.OctopusNonceKey] = nonce;
        }

        public static string GetNonce(this HttpContext httpContext)
        {
            // Returns an empty string when no nonce was set or the stored item is not a string.
            return httpContext.Items[GenerateNonceMiddleware.OctopusNonceKey] as string ?? string.Empty;
        }
    }
}
