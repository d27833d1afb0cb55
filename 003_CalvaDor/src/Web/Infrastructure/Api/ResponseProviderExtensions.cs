/*
 * Adds chaining helpers on IResponseProvider that change the underlying Nancy Response and hand
 * back a new provider wrapping it.
 */
using System;
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ResponseProviderExtensions
    {
        public static IResponseProvider WithHeader(this IResponseProvider responseProvider, string header, string value)
        {
            // Nancy's WithHeader modifies and returns the same Response. It is rewrapped with this
            // class's own wrapper because the base class's wrapper is protected and cannot be
            // reached from this static class.
            return new WrappedResponse(responseProvider.Response.WithHeader(header, value));
        }

        public static IResponseProvider RequestFileToBeSavedAs(this IResponseProvider responseProvider, string fileName)
        {
            // https://www.greenbytes.de/tech/webdav/rfc6266.html#rfc.section.4.3
            var contentDisposition = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            // SetHttpFileName sets both the plain filename and the encoded filename* parameter, so
            // names with non-ASCII characters can still be carried.
            contentDisposition.SetHttpFileName(fileName);
            return responseProvider.WithHeader("Content-Disposition", contentDisposition.ToString());
        }

        private class WrappedResponse : IResponseProvider
        {
            public WrappedResponse(Response response)
            {
                Response = response;
            }
            public Response Response { get; }
        }
    }
}
