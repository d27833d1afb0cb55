/*
 * Contract that writes an ErrorFeature into an HTTP response.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure
{
    public interface IErrorWriter
    {
        void WriteToResponse(ErrorFeature error, HttpResponse response);
    }
}
