/*
 * Wraps each action in a unit of work: it is initialized during authorization, then after the
 * action it is committed if nothing was thrown and rolled back otherwise.
 */
using System.Web.Mvc;
using Octopus.Core.Persistance;

namespace Octopus.Portal.Application
{
    public class UnitOfWorkFilter : ActionFilterAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            var session = DependencyResolver.Current.GetService<IUnitOfWork>();
            session.Initialize();
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
        }

        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            var session = DependencyResolver.Current.GetService<IUnitOfWork>();
            // Any exception reported for the action leads to rollback, even one already marked as
            // handled.
            if (filterContext.Exception == null)
            {
                session.Commit();
            }
            else
            {
                session.Rollback();
            }
        }
    }
}
