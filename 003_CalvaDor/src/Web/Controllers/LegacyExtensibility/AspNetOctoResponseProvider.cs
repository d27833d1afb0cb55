/*
 * Turns an extension's OctoResponse into an MVC IActionResult and copies its cookies and headers
 * onto the live HTTP response. Redirect, data and unauthorised responses map to standard MVC
 * results, while both bad-request kinds throw AggregateDomainException carrying their error
 * messages. The result is chosen before any cookie or header is written, so a bad-request or
 * unrecognised response throws before either reaches the response.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using ExtensionSameSiteMode = CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.SameSiteMode;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class AspNetOctoResponseProvider
    {
        readonly IHttpContextAccessor context;
        readonly OctoResponse octoResponse;

        public AspNetOctoResponseProvider(IHttpContextAccessor context, OctoResponse octoResponse)
        {
            this.context = context;
            this.octoResponse = octoResponse;
        }

        public IActionResult GetResponse()
        {
            // Checked up front because the cookie and header loops below write through
            // HttpContext.Response.
            if (context.HttpContext == null)
            {
                throw new InvalidOperationException("HttpContext could not be accessed.");
            }
            // Data responses are serialised by JsonResult from the model; any response type not
            // listed here throws a plain Exception naming the type.
            IActionResult response = octoResponse switch
            {
                OctoRedirectResponse redirectResponse => new RedirectResult(redirectResponse.Url),
                OctoDataResponse dataResponse => new JsonResult(dataResponse.Model),
                OctoBadRequestWithDetailsResponse badRequestWithDetailsResponse => throw new AggregateDomainException(badRequestWithDetailsResponse.ErrorMessages),
                OctoBadRequestResponse badRequestResponse => throw new AggregateDomainException(badRequestResponse.ErrorMessages),
                OctoUnauthorisedResponse => new UnauthorizedResult(),
                _ => throw new Exception($"Unrecognized response type: '{octoResponse.GetType().Name}'")
            };

            // Each cookie is appended with its own options; SameSite maps Unspecified and Lax to
            // Lax, None to None, and any other value to Strict.
            foreach (var cookieData in octoResponse.GetCookies())
                context.HttpContext.Response.Cookies.Append(cookieData.Name, cookieData.Value, new CookieOptions
                {
                    Domain = cookieData.Domain,
                    HttpOnly = cookieData.HttpOnly,
                    Secure = cookieData.Secure,
                    Path = cookieData.Path,
                    Expires = cookieData.Expires,
                    SameSite = cookieData.SameSite switch
                    {
                        ExtensionSameSiteMode.Unspecified => Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                        ExtensionSameSiteMode.Lax => Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                        ExtensionSameSiteMode.None => Microsoft.AspNetCore.Http.SameSiteMode.None,
                        _ => Microsoft.AspNetCore.Http.SameSiteMode.Strict
                    }
                });

            // Each header's values are appended together as one StringValues, so values already
            // set for that header are added to rather than replaced.
            foreach (var (header, value) in octoResponse.GetHeaders())
                context.HttpContext.Response.Headers.Append(header, new Microsoft.Extensions.Primitives.StringValues(value.ToArray()));

            return response;
        }
    }
}
