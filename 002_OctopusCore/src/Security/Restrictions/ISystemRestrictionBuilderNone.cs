/*
 * Lists the terminal restriction choices for system-level documents. They range from no
 * restrictions through runner-only, administrator-only and configurator-only access, plus variants
 * that limit only modification. Each choice completes configuration.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public interface ISystemRestrictionBuilderNone
    {
        IConfigurationComplete NoRestrictions();
        IConfigurationComplete SystemRunnerOnly();
        IConfigurationComplete SystemAdministratorsOnly();
        IConfigurationComplete SystemAdministratorsOnlyCanModify();
        IConfigurationComplete SystemConfiguratorsOnly();
        IConfigurationComplete SystemConfiguratorsCanModifyOnly();
    }
}
