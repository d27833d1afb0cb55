/*
 * Guards License documents with a single rule that only system administrators pass.
 */
using Octopus.Core.Model.Installation;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class LicenseRestriction : DocumentRestrictions<License>
    {
        public LicenseRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<License>>();
        }
    }
}
