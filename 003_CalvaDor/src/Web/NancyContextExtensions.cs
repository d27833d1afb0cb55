/*
 * Extension helpers for building Nancy responses: copying cookies, streaming bytes or CSV as the
 * body, adding download, ETag and expiry headers, and restoring + in a decoded version string. The
 * header and cookie helpers return the same response, so calls can be chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using Nancy;
using Nancy.Cookies;
using Nancy.Responses;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web
{
    public static class NancyContextExtensions
    {
        public static TResponse WithCookiesFrom<TResponse>(this TResponse response, Response source)
            where TResponse : Response
        {
            // A null source or cookie collection leaves the response unchanged.
            if (source == null) return response;
            if (source.Cookies == null) return response;
            foreach (var sourceCookie in source.Cookies)
            {
                response.WithCookie(sourceCookie);
            }
            return response;
        }

        public static TResponse WithCookies<TResponse>(this TResponse response, INancyCookie[] cookies)
            where TResponse : Response
        {
            if (cookies == null) return response;
            foreach (var cookie in cookies)
            {
                response.WithCookie(cookie);
            }
            return response;
        }

        public static Response AsBytes(this IResponseFormatter responseFormatter, Func<Stream> getContentStream, string contentType)
        {
            // The stream factory runs only when Nancy writes the body, and the stream is disposed
            // after copying.
            void Contents(Stream output)
            {
                using var content = getContentStream();
                content.CopyTo(output);
            }

            return new Response() { ContentType = contentType, Contents = Contents };
        }

        /// <summary>
        /// Indicate to Nancy that the browser should open a Save As dialog when downloading the file. 
        /// </summary>
        public static Response RequestFileToBeSavedAs(this Response response, string fileName)
        {
            var contentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            // SetHttpFileName also adds an encoded filename* form for names outside ASCII.
            contentDisposition.SetHttpFileName(fileName);
            return response.WithHeader("Content-Disposition", contentDisposition.ToString());
        }

        public static Response AsCsv(this IResponseFormatter responseFormatter, IEnumerable records)
        {
            // AutoFlush pushes each write into the memory stream, so after rewinding the whole CSV
            // is readable; AsBytes disposes the stream once it is copied.
            var contents = new MemoryStream();
            var textWriter = new StreamWriter(contents) { AutoFlush = true };
            new CsvWriter(textWriter).WriteRecords(records);
            contents.Seek(0, SeekOrigin.Begin);

            return responseFormatter.AsBytes(() => contents, "text/csv");
        }

        public static Response WithETag(this Response response, string value)
        {
            return response.WithHeader("ETag", value);
        }

        public static Response WithCacheForever(this Response response)
        {
            // Expires is one year from now, formatted as an RFC 1123 HTTP date with the invariant
            // culture.
            return response.WithHeader("Expires", DateTime.UtcNow.AddYears(1).ToString("R", DateTimeFormatInfo.InvariantInfo));
        }

        public static string CorrectNancyDoubleDecoding(this IResponderContext response, string version)
        {
            // A + that was decoded as a space is put back, so "1.0.0 beta" returns "1.0.0+beta".
            return version.Replace(' ', '+');
        }
    }
}
