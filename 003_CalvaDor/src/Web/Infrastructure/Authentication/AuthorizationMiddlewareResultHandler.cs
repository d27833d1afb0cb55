/*
 * Decides what happens after the authorization policy has been evaluated for a request. A
 * challenged result becomes a 401 error. A forbidden result becomes a 401 or 403 error depending
 * on the first failed requirement. Any other result passes the request on to the next middleware.
 * No response is written here: SetError stores an ErrorFeature in the context's feature
 * collection, and code that runs later reads it to produce the status and body.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Web.Infrastructure.Security;

namespace CalvaDor.Web.Infrastructure.Authentication;

public class AuthorizationMiddlewareResultHandler : IAuthorizationMiddlewareResultHandler
{
    public async Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        // Only the final branch calls next, so a challenged or forbidden request ends here with
        // just an error feature recorded.
        if (authorizeResult.Challenged)
        {
            await Unauthorized(context);
        }
        else if (authorizeResult.Forbidden)
        {
            //indicates the request was authenticated, but the user is not authorized to access the resource
            //the message here could be more detailed any that which is set for the client - this builds on the existing behaviour

            var failedRequirement = authorizeResult.AuthorizationFailure?.FailedRequirements.FirstOrDefault();

            // Only the first failed requirement is inspected, so when several fail, their order
            // decides the message. This branch also covers a null AuthorizationFailure and an
            // empty FailedRequirements, since the null-conditional and FirstOrDefault both yield
            // null.
            if (failedRequirement == null)
                await UnspecifiedFailure(context);
            else
            {
                // A failing deny-anonymous requirement means the caller was never authenticated,
                // so it is reported as 401 rather than 403.
                if (failedRequirement is DenyAnonymousAuthorizationRequirement)
                {
                    await Unauthorized(context);
                }
                else if (failedRequirement is AntiforgeryTokenHasBeenProvidedRequirement antiForgeryRequirement)
                {
                    // The fixed sentence is followed by help text built from the request headers.
                    var message = "A required anti-forgery token was not supplied or was invalid. " + 
                        AuthorizationErrorMessages.GetAntiforgeryHelpMessage(context.Request.Headers);

                    await AntiforgeryTokenMissing(context, message);
                }
                else if (failedRequirement is GuestAccountAllowedMethodsRequirement guestRequirement)
                {
                    await GuestUserFailure(context);
                }
                else //catch all
                {
                    await UnspecifiedFailure(context);
                }
            }
        }
        else {
            await next.Invoke(context);
        }
    }

    private static async Task GuestUserFailure(HttpContext context) => await SetError(context, "Sorry, but you are signed in as an anonymous guest account, so your changes cannot be persisted. Please contact your Octopus administrator to request a standard user account instead.", HttpStatusCode.Forbidden);
    private static async Task AntiforgeryTokenMissing(HttpContext context, string message) => await SetError(context, message, HttpStatusCode.Forbidden);
    private static async Task Unauthorized(HttpContext context) => await SetError(context, "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled. Please contact your Octopus administrator.", HttpStatusCode.Unauthorized);
    private static async Task UnspecifiedFailure(HttpContext context) => await SetError(context, "Your authorization has been denied for an unspecified reason. Please contact your Octopus administrator.", HttpStatusCode.Forbidden);

    /// <summary>
    /// Setting the feature replaces any ErrorFeature already stored on the context. The error
    /// carries an empty Errors collection and the numeric form of the status, for example 403 for
    /// Forbidden. Nothing here is asynchronous; awaiting the completed task only satisfies the
    /// async signature.
    /// </summary>
    private static async Task SetError(HttpContext context, string message, HttpStatusCode statusCode)
    {
        var errorFeature = new ErrorFeature(new Error(message) { Errors = [] }, (int) statusCode);
        context.Features.Set(errorFeature);

        await Task.CompletedTask;
    }
}
