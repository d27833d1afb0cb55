/*
 * Limits changes to the system-level server task retention configuration record to system
 * configurators.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ServerTaskRetentionConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ServerTaskRetentionConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ServerTaskRetentionConfiguration, string> restrictionBuilder)
        {
            // Uses the modify-only configurator rule, where the signing key map calls
            // SystemConfiguratorsOnly.
            return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
        }
    }
}
