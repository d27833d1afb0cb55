/*
 * Limits the system-level scheduler state record, keyed by a string, to system administrators.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SchedulerStateRestrictionDefinition : SystemDocumentRestrictionDefinition<SchedulerState, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SchedulerState, string> restrictionBuilder)
        {
            // One builder call covers every operation, with no permission-based alternative added.
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
