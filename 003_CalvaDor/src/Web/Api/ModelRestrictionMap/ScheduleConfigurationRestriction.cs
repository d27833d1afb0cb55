/*
 * Restricts ScheduleConfiguration documents with the single rule SystemRunnersOnlyRestriction, set
 * up in the constructor with no scope or permission set.
 */
using Octopus.Core.Model.Schedules;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ScheduleConfigurationRestriction : DocumentRestrictions<ScheduleConfiguration>
    {
        public ScheduleConfigurationRestriction()
        {
            Add<SystemRunnersOnlyRestriction<ScheduleConfiguration>>();
        }
    }
}
