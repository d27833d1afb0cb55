/*
 * Rule that builds an audit EventBuilder from an untyped model and an event category.
 */
using Octopus.Core.Model.Events;

namespace CalvaDor.Web.Infrastructure.Api
{
    public interface ICustomAuditRule : IRule
    {
        EventBuilder FormatAuditEvent(object model, EventCategory category);
    }
}
