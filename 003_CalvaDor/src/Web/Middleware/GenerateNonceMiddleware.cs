/*
 * Gives each request a fresh random nonce in HttpContext items before the rest of the pipeline
 * runs; later code reads it with GetNonce.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Middleware
{
    class GenerateNonceMiddleware
    {
        private const int DefaultBytesInNonce = 32;
        public const string OctopusNonceKey = "OctopusNonce";

        readonly RequestDelegate next;

        public GenerateNonceMiddleware(RequestDelegate next) => this.next = next;

        public async Task InvokeAsync(HttpContext context)
        {
            context.SetNonce(GenerateNonce());
            await next(context);
        }

        static string GenerateNonce()
        {
            // The 32 cryptographically random bytes encode to a 44-character Base64 string.
            Span<byte> bytes = stackalloc byte[DefaultBytesInNonce];
            RandomNumberGenerator.Fill(bytes);

            return Convert.ToBase64String(bytes);
        }
    }
}
