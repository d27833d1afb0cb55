/*
 * Registers NoRestrictions for EventRelatedDocument, so this map sets no scope properties or
 * permission requirements.
 */
using Octopus.Core.Model.Events;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class EventRelatedDocumentRestriction : DocumentRestrictions<EventRelatedDocument>
    {
        public EventRelatedDocumentRestriction()
        {
            Add<NoRestrictions<EventRelatedDocument>>();
        }
    }
}
