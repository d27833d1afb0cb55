/*
 * Describes a 404 response, with a default description when none is given.
 */
using Nancy;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class NotFoundRegistration : BaseResponseRegistration
    {
        public NotFoundRegistration() : this("The resource was not found on this server.")
        {
        }

        public NotFoundRegistration(string description)
        {
            StatusCode = HttpStatusCode.NotFound;
            Description = description;
        }

        /// <summary>
        /// Neither Description nor StatusCode is passed, so the body is whatever
        /// ErrorResponse.NotFound builds without arguments; use the string overload to send a
        /// custom message.
        /// </summary>
        public IResponseProvider Response()
        {
            return new WrappedResponse(ErrorResponse.NotFound());
        }
        
        public IResponseProvider Response(string message)
        {
            return new WrappedResponse(ErrorResponse.NotFound(message));
        }
    }
}
