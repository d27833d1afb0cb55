
/*
 * Declares building an event list model for document ids, defaulting to skip 0, take 10, scope
 * Everything and deployments included.
 */
namespace Octopus.Portal.ViewModels.Events
{
    public interface IEventListModelBuilder
    {
        EventListModel CreateForDocuments(string[] documentId, int skip = 0, int take = 10, EventScope scope = EventScope.Everything, bool excludeDeployments = false);
    }
}
