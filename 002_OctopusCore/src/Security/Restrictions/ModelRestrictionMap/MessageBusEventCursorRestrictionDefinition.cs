/*
 * Takes all its rules from the admin-view-only system definition base, applied to message bus
 * events keyed by long.
 */
using Octopus.Core.Infrastructure.MessageBus;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MessageBusEventCursorRestrictionDefinition : SystemDocumentAdminViewOnlyRestrictionDefinition<MessageBusEvent, long>
    {
    }
}
