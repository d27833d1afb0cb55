/*
 * Describes a 500 response and builds its body from the stored description, a caller's message or
 * an exception.
 */
using System;
using Nancy;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class InternalServerErrorRegistration : BaseResponseRegistration
    {
        public InternalServerErrorRegistration(string description)
        {
            StatusCode = HttpStatusCode.InternalServerError;
            Description = description;
        }

        public IResponseProvider Response()
        {
            return new WrappedResponse(ErrorResponse.FromMessage(StatusCode, Description));
        }

        public IResponseProvider Response(string message)
        {
            return new WrappedResponse(ErrorResponse.FromMessage(StatusCode, message));
        }

        /// <summary>
        /// The registration's StatusCode and Description are not passed here, so the whole response
        /// comes from OctopusErrorResponse.FromException.
        /// </summary>
        public IResponseProvider Response(Exception ex)
        {
            return new WrappedResponse(OctopusErrorResponse.FromException(ex));
        }
    }
}
