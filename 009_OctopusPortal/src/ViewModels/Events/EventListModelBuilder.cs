/*
 * Keeps the document session passed to its constructor for use in building event list models.
 */
using Raven.Client;

namespace Octopus.Portal.ViewModels.Events
{
    public partial class EventListModelBuilder : IEventListModelBuilder
    {
        readonly IDocumentSession session;

        public EventListModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }
    }
}
