/*
 * Maps CalvaDorInstallationHistory documents to a single access rule,
 * SystemAdministratorsOnlyRestriction, added in the constructor. No scope properties or permission
 * set are configured.
 */
using Octopus.Core.Model.Installation;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class CalvaDorInstallationHistoryRestriction : DocumentRestrictions<CalvaDorInstallationHistory>
    {
        public CalvaDorInstallationHistoryRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<CalvaDorInstallationHistory>>();
        }
    }
}
