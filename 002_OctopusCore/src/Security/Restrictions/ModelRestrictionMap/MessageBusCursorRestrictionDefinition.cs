/*
 * Takes all its rules from the admin-view-only system definition base, applied to string-keyed
 * message bus cursors.
 */
using Octopus.Core.Infrastructure.MessageBus;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MessageBusCursorRestrictionDefinition : SystemDocumentAdminViewOnlyRestrictionDefinition<MessageBusCursor, string>
    {
    }
}
