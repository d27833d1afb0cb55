/*
 * Carries an API error, its HTTP status code and extra response headers. WriteToResponse hands the
 * feature to the IErrorWriter from request services, which does the serializing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Infrastructure
{
    public class ErrorFeature
    {
        public ErrorFeature(Error error, int statusCode)
        {
            Error = error;
            StatusCode = statusCode;
            // Starts empty. Callers add headers here, and the writer copies them onto the
            // response.
            Headers = new HeaderDictionary();
        }

        public Error Error { get; }

        public int StatusCode { get; }

        public IHeaderDictionary Headers { get; }

        /// <summary>
        /// Write an error to the response.
        /// </summary>
        public void WriteToResponse(HttpResponse response)
        {
            response.HttpContext.RequestServices.GetRequiredService<IErrorWriter>().WriteToResponse(this, response);
        }

    }
}
