/*
 * Serves a partial view listing events for a set of document ids, built by the injected list model
 * builder.
 */
using System.Web.Mvc;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.ViewModels.Events;
using Raven.Client;

namespace Octopus.Portal.Controllers
{
    [OctopusAuthorize]
    public class EventsController : OctopusController
    {
        private readonly IDocumentSession session;
        private readonly IEventListModelBuilder listModelBuilder;

        public EventsController(IDocumentSession session, IEventListModelBuilder listModelBuilder)
        {
            this.session = session;
            this.listModelBuilder = listModelBuilder;
        }

        /// <summary>
        /// With no scope or flag in the request, the scope is AllParentsAndChildren and deployments
        /// are included.
        /// </summary>
        public PartialViewResult ListEvents(string[] documentIds, EventScope scope = EventScope.AllParentsAndChildren, bool excludeDeployments = false)
        {
            // The fixed arguments 0 and 20 are passed for every request, so the caller cannot
            // change them.
            var model = listModelBuilder.CreateForDocuments(documentIds, 0, 20, scope, excludeDeployments);

            return PartialView(model);
        }
    }
}
