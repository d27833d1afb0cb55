/*
 * Limits the system-level server configuration record, keyed by a string, to system
 * administrators.
 */
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ServerConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ServerConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ServerConfiguration, string> restrictionBuilder)
        {
            // One builder call covers every operation, with no conventional permissions or custom
            // restrictions added.
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
