/*
 * Describes a 403 response in which the Description becomes the error message, with a generic
 * permissions message when none is given; any strings passed to Response are handed along with it.
 */
using Nancy;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ForbiddenRegistration : BaseResponseRegistration
    {
        public ForbiddenRegistration(string errorMessage = "You do not have the right permissions to access this resource.")
        {
            StatusCode = HttpStatusCode.Forbidden;
            Description = errorMessage;
        }

        public IResponseProvider Response(params string[] errors)
        {
            return new WrappedResponse(ErrorResponse.Forbidden(Description, errors));
        }
    }
}
