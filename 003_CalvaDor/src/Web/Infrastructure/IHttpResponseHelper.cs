/*
 * Declares helpers that write error responses to an ASP.NET Core HttpResponse: a general error
 * with an explicit status code, an unauthorized response and a bad request.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Infrastructure;

public interface IHttpResponseHelper
{
    void WriteErrorToResponse(HttpResponse response, int statusCode, Error error);
    /// <summary>
    /// A caller that passes no reason gets the default text, which explains both a missing login
    /// and a missing or invalid API key.
    /// </summary>
    void Unauthorized(HttpResponse response, string reason = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled. Please contact your Octopus administrator.");
    /// <summary>
    /// The status code defaults to 400 Bad Request, but a caller may pass another status.
    /// </summary>
    void BadRequest(HttpResponse response, string errorMessage, HttpStatusCode statusCode = HttpStatusCode.BadRequest);
}
