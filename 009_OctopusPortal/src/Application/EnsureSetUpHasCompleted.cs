/*
 * Before an action runs, this filter resolves a document session and swaps the action's result for
 * the SetupRequired view unless at least one environment has a machine and at least one feed
 * exists.
 */
using System.Linq;
using System.Web.Mvc;
using Raven.Client;

namespace Octopus.Portal.Application
{
    public class EnsureSetUpHasCompleted : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);

            var session = DependencyResolver.Current.GetService<IDocumentSession>();

            // ToList loads all environments first, so flattening Machines and the Any check run in
            // memory.
            var hasEnvironmentWithServers = session.Query<Core.Model.DeploymentEnvironment>().ToList().SelectMany(e => e.Machines).Any();
            var hasRepository = session.Query<Core.Model.Feed>().Any();

            if (!hasEnvironmentWithServers || !hasRepository)
                filterContext.Result = new ViewResult {ViewName = "SetupRequired"};
        }
    }
}
