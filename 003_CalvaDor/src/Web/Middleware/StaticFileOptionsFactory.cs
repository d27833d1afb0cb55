/*
 * Builds the static file options used for embedded content. Compression is allowed over HTTPS, and
 * every served file gets an X-UA-Compatible header, after which an optional caller callback can
 * adjust the response further.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace CalvaDor.Web.Middleware
{
    static class StaticFileOptionsFactory
    {
        public static StaticFileOptions Create(Action<StaticFileResponseContext>? additionalResponse = null)
        {
            return new StaticFileOptions
            {
                HttpsCompression = HttpsCompressionMode.Compress,
                OnPrepareResponse = context =>
                {
                    // This presence of X-UA-Compatible meta tags gets *disabled* in "sanitised" mode:
                    // <meta http-equiv="X-UA-Compatible" content="IE=Edge" />
                    context.Context.Response.Headers.Append("X-UA-Compatible", "IE=Edge,chrome=1");
                    // The caller's callback runs after the header is appended, so it can see or
                    // change that header.
                    additionalResponse?.Invoke(context);
                }
            };
        }
    }
}
