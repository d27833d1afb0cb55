/*
 * Blocks actions while the licence is not compliant. Before each action it asks the checker for a
 * compliance result and, if the result is not compliant, replaces the action's result with a
 * redirect to the Dashboard LicenseRequired action.
 */
using System;
using System.Web.Mvc;
using Octopus.Core.Licensing;
using Octopus.Portal.Controllers;

namespace Octopus.Portal.Application
{
    public class LicenseComplianceFilter : ActionFilterAttribute
    {
        public LicenseComplianceFilter()
        {
            // Checker can be replaced. By default it resolves a new checker from the dependency
            // resolver on every call.
            Checker = () => DependencyResolver.Current.GetService<ILicenseComplianceChecker>();
        }

        public Func<ILicenseComplianceChecker> Checker { get; set; }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            ComplianceCheckResult check = Checker().CheckCompliance();
            if (check.IsCompliant)
                return;

            // Setting Result here stops the action from running, and the redirect is sent instead.
            filterContext.Result = new RedirectToActionResult(url => url.Action(MVC.Dashboard.LicenseRequired()));
        }

    }
}
