/*
 * Registers a 200 OK file response with its allowed content types; Response passes a caller-built
 * Nancy Response through unchanged, only wrapping it.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class FileRegistration : BaseResponseRegistration
    {
        public FileRegistration(string[] contentTypes)
        {
            StatusCode = HttpStatusCode.OK;
            Description = "OK";
            ContentTypes = contentTypes;
        }

        public IResponseProvider Response(Response response)
        {
            return new WrappedResponse(response);
        }
    }
}
