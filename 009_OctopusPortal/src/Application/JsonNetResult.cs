/*
 * Action result that writes a JSON body with a chosen status code, description and optional
 * redirect location, and tells clients and proxies not to cache it.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;

namespace Octopus.Portal.Application
{
    public class JsonNetResult : ActionResult
    {
        /// <summary>
        /// Default serializer settings, made once per result instance.
        /// </summary>
        readonly JsonSerializerSettings settings = new JsonSerializerSettings();

        public JsonNetResult(int statusCode, string statusDescription, string redirectLocation, object result)
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
            RedirectLocation = redirectLocation;
            Result = result;
        }

        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string RedirectLocation { get; set; }
        public object Result { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            // A null Result gives an empty body, still sent with the JSON content type.
            var serializedContent = Result == null
                                        ? ""
                                        : JsonConvert.SerializeObject(Result, Formatting.Indented, settings);
            context.HttpContext.Response.StatusCode = StatusCode;
            // The status line gets the FirstLineTrimmedTo(100) form, while X-Error below carries
            // the full description.
            context.HttpContext.Response.StatusDescription = StatusDescription.FirstLineTrimmedTo(100);
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.AddHeader("X-Error", StatusDescription);
            // Keeps IIS from replacing error bodies with its own custom error pages.
            context.HttpContext.Response.TrySkipIisCustomErrors = true;
            var cache = context.HttpContext.Response.Cache;
            cache.SetCacheability(HttpCacheability.NoCache);
            // An expiry in the past, a zero max-age and the extra directives together stop the
            // reply from being stored.
            cache.SetExpires(DateTime.Now.AddYears(-1));
            cache.SetMaxAge(TimeSpan.FromSeconds(0));
            cache.AppendCacheExtension("no-store,no-cache,must-revalidate,proxy-revalidate");

            // Only a non-blank location is set; the Created and Accepted helpers pass the
            // resource's Self link here.
            if (!string.IsNullOrWhiteSpace(RedirectLocation))
            {
                context.HttpContext.Response.RedirectLocation = RedirectLocation;
            }
            context.HttpContext.Response.Write(serializedContent);
        }
    }
}
