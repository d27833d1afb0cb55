/*
 * Restriction on TModel that requires the SystemAdministrator permission for the checks gated by
 * its base class.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class SystemAdministratorsOnlyRestriction<TModel> : SpecificPermissionOnlyRestriction<TModel> where TModel : class
    {
        public SystemAdministratorsOnlyRestriction() : base(Permission.SystemAdministrator)
        {
        }
    }
}
