/*
 * Limits the system-level schedule configuration record, keyed by a string, to the system runner.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Schedules;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ScheduleConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ScheduleConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ScheduleConfiguration, string> restrictionBuilder)
        {
            // One builder call covers every operation; no permission-based convention or custom
            // restriction is added alongside it.
            return restrictionBuilder.SystemRunnerOnly();
        }
    }
}
