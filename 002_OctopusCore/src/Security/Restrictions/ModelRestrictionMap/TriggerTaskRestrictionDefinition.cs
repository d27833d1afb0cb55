/*
 * Configures the restriction for trigger-task requests solely through the builder's
 * SystemAdministratorsOnly rule, with no further conditions.
 */
using Octopus.Core.Model.Server;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TriggerTaskRestrictionDefinition : SystemDocumentRestrictionDefinition<TriggerTaskRequest, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TriggerTaskRequest, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
