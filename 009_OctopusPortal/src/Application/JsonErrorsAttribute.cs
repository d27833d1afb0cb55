/*
 * Action filter that turns request problems into JSON error replies built with JsonNetResult, each
 * carrying an Errors array of messages. Before the action runs, invalid model state on any non-GET
 * request replaces the action with a 400 reply. After the action runs, any exception it threw is
 * mapped to a status by its kind, and the exception is marked handled so MVC does not rethrow it.
 * Most cases are logged through the shared default logger.
 */
using System;
using System.Linq;
using System.Web.Mvc;

namespace Octopus.Portal.Application
{
    public class JsonErrorsAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            ModelStateDictionary modelState = (filterContext.Controller as Controller).ModelState;
            // GET requests pass through even when model binding failed.
            if (filterContext.RequestContext.HttpContext.Request.HttpMethod != "GET")
            {
                if (!modelState.IsValid)
                {
                    // Each error's text is its message, or its exception's message when the
                    // message is blank.
                    var errors = modelState.SelectMany(x => x.Value.Errors).Where(x => x != null)
                        .Select(x => string.IsNullOrWhiteSpace(x.ErrorMessage) ? x.Exception.Message : x.ErrorMessage)
                        .ToArray();

                    // Exceptions are gathered separately so their full text, stack trace included,
                    // goes to the log as a single warning.
                    var exceptionErrors = modelState.SelectMany(x => x.Value.Errors).Select(x => x.Exception).Where(x => x != null).ToArray();
                    if (exceptionErrors.Any())
                    {
                        Shared.Diagnostics.Logger.Default.Warn("Validation exception: " + Environment.NewLine + string.Join(Environment.NewLine, exceptionErrors.Select(e => e.ToString())));
                    }
                    
                    // Setting Result here stops the action from running; two errors "A" and "B"
                    // give the description "Bad request: A, B".
                    filterContext.Result = new JsonNetResult(400, "Bad request: " + string.Join(", ", errors), null, new { Errors = errors });
                }
            }

            base.OnActionExecuting(filterContext);
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var exception = filterContext.Exception;
            if (exception == null)
                return;
            
            // A null reference and the two empty-sequence messages from LINQ's First or Single are
            // treated as a missing item.
            bool notFound = exception is NullReferenceException || (exception is InvalidOperationException && exception.Message == "Sequence contains no matching element") || exception is InvalidOperationException && exception.Message == "Sequence contains no elements";
            if (notFound)
            {
                // A missing item is reported as 400 with a fixed message, not 404, and is not
                // logged.
                filterContext.Result = new JsonNetResult(400, "Not found", null, new { Errors = new[] { "The item could not be found" } });
                filterContext.ExceptionHandled = true;
            }
            else if (exception is InvalidOperationException)
            {
                // Any other InvalidOperationException has its own message passed back to the
                // client.
                Shared.Diagnostics.Logger.Default.Error(exception);
                filterContext.Result = new JsonNetResult(400, exception.Message, null, new { Errors = new[] { exception.Message } });
                filterContext.ExceptionHandled = true;
            }
            else if (exception is Authentication.OctopusSecurityException)
            {
                // use 401, as 403 forces a login prompt from IIS
                Shared.Diagnostics.Logger.Default.Error(exception);
                filterContext.Result = new JsonNetResult(401, exception.Message, null, new { Errors = new[] { exception.Message } });
                filterContext.ExceptionHandled = true;
            }
            else
            {
                Shared.Diagnostics.Logger.Default.Error(exception);
                // Remaining exceptions become a 500 whose description includes the exception
                // message.
                filterContext.Result = new JsonNetResult(500, "Server error: " + exception.Message, null, new { Errors = new[] { exception.Message } });
                filterContext.ExceptionHandled = true;
            }

            base.OnActionExecuted(filterContext);
        }
    }
}
