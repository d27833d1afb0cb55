/*
 * Scopes events by project, environment and tenant ids and hands the permission decision to
 * EventPermissionRequiredRestriction instead of a scoped permission list.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class EventRestriction : DocumentRestrictions<Event>
    {
        public EventRestriction()
        {
            AddProjectScopeProperty(m => m.ProjectId);
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddTenantScopeProperty(m => m.TenantId);
            Add<EventPermissionRequiredRestriction>();
        }
    }
}
