/*
 * Redirects to a URL that is computed only when the result executes. The callback gets a UrlHelper
 * for the current request, and the URL it returns is passed to a standard RedirectResult.
 */
using System;
using System.Web.Mvc;

namespace Octopus.Portal.Application
{
    public class RedirectToActionResult : ActionResult
    {
        readonly Func<UrlHelper, string> callback;

        public RedirectToActionResult(Func<UrlHelper, string> callback)
        {
            this.callback = callback;
        }

        public override void ExecuteResult(ControllerContext context)
        {
            var urlHelper = new UrlHelper(context.RequestContext);
            string url = callback(urlHelper);

            new RedirectResult(url).ExecuteResult(context);
        }
    }
}
